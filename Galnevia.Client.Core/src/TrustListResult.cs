using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>
/// The client-facing view of the host's `trust_list_result` reply to a `trust_list`
/// request — the Windows account's current trust standing.
/// </summary>
/// <param name="Status">Listed, or why not.</param>
/// <param name="Text">The host's human-readable status line.</param>
/// <param name="WindowsUser">The Windows account; <c>null</c> on an error before the host knew it.</param>
/// <param name="UserFlags">Tiers not in effect generally — see <see cref="TrustUserFlags"/>.</param>
/// <param name="Entries">The account's sessions and granted devices.</param>
public sealed record TrustListResult(
    TrustStatus Status,
    string Text,
    string WindowsUser,
    TrustUserFlags UserFlags,
    IReadOnlyList<TrustListEntry> Entries);
