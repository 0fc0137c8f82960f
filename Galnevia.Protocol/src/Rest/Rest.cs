namespace Galnevia.Protocol.Rest;

/// <summary>
/// Identity view. <see cref="Login"/> is the ONLY user-identifier-like value ever
/// returned by this API (no email, no OIDC subject in any field). See spec.md §4.3.
/// </summary>
/// <param name="Refused">True only for pre-storage identity refusals; otherwise omitted.</param>
/// <param name="Ssh">Structured SSH-key bindings (master-mint only).</param>
/// <param name="SshDetach">Detaches applied during SSH-key revoke (main/124 slice ⑦:
/// the remote ShellUser per reachable node, master-mint only), so the device that
/// rings the bell can reconcile remote authorized_keys. Omitted when empty.</param>
public sealed record VaultPcLinks(
    string Login,
    VaultRefusal? Refused,
    IReadOnlyList<VaultSshBinding>? Ssh,
    IReadOnlyList<VaultSshDetach>? SshDetach);

/// <summary>
/// A pre-storage identity refusal (spec.md §4.7): STRUCTURALLY identity-only — Login + At, no role,
/// no broker outcome. Overwritten by <c>AllowAndMint</c>.
/// </summary>
public sealed record VaultRefusal(string Login, DateTimeOffset At);

/// <summary>One SSH-key binding: the OpenSSH public key and the user it enables. The
/// underlying ssh_keys row is looked up from the key.</summary>
public sealed record VaultSshBinding(string Key, string User);

/// <summary>One applied detach: the user whose node authorized_keys the device must
/// reconcile and the OpenSSH public key to drop (main/124 slice ⑦). Emitted only for
/// the remote ShellUser a revoke reached.</summary>
public sealed record VaultSshDetach(string User, string PublicKey);

/// <summary>Response body for GET /health.</summary>
public sealed record HealthResponse(string Status);

/// <summary>Uniform error body shape (spec.md §4.2).</summary>
public sealed record ErrorResponse(string Error);

/// <summary>
/// Live auth configuration from the server, read once at daemon startup (spec.md §5.4).
/// <see cref="Mode"/> is the primary switch: <c>oidc</c> (CLI/GUI do the PKCE flow) or
/// <c>shared_secret</c> (OIDC disabled; use the POST /login + paste flow). <see cref="Issuer"/>
/// and <see cref="ClientId"/> are present only when <c>Mode == oidc</c>.
/// <see cref="RedirectPorts"/> is the server-owned candidate list for the callback
/// listener (spec.md §5.4).
/// </summary>
public sealed record AuthConfigResponse(
    string Mode,
    string? Issuer = null,
    string? ClientId = null,
    IReadOnlyList<string>? Scopes = null,
    IReadOnlyList<int>? RedirectPorts = null)
{
    /// <summary>loopback IP literal must be <c>127.0.0.1</c> (spec.md §5.4).</summary>
    public const string RedirectHost = "127.0.0.1";

    /// <summary>Path template is fixed as <c>&lt;host&gt;/callback</c> (spec.md §5.4).</summary>
    public const string RedirectPath = "/callback";

    /// <summary>
    /// Server-suggested callback redirect URI for a retained loopback port.
    /// </summary>
    public static string RedirectUri(int port) =>
        $"http://{RedirectHost}:{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}{RedirectPath}";
}

/// <summary>
/// Room-host-driven 6-digit code mint (main/124 takeover reset / /guest/reset).
/// <see cref="Code"/> is the 6-digit string the guest submits to <c>POST /redeem</c>;
/// <see cref="ExpiresAt"/> a wall-clock expiry so the caller can display a countdown.
/// The minted key cohort is NOT returned — main/124 takeover addresses ONE named device
/// (<c>POST /keys { device, label }</c>).
/// </summary>
public sealed record EnrollmentCodeResponse(string Code, DateTimeOffset ExpiresAt)
{
    /// <summary>Omits <see cref="Code"/> so the code never ends up in logs.</summary>
    public override string ToString() =>
        $"{nameof(EnrollmentCodeResponse)} {{ ExpiresAt = {ExpiresAt:O} }}";
}
