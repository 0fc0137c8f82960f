namespace Galnevia.Client.Settings;

/// <summary>
/// One login of Windows of the client: the account of Windows, remembered
/// with its password sealed, under an identifier of no meaning, so a
/// description can be edited without the selections done with the previous
/// one being lost.
/// </summary>
/// <param name="Id">The identifier of the login: 32 hexadecimal characters.
/// </param>
/// <param name="User">The account of Windows, the login and the optional
/// domain, at most <see cref="MaxUser"/> characters.</param>
/// <param name="Description">An optional name chosen by the user, never with
/// more than <see cref="MaxDescription"/> characters.</param>
/// <param name="Kept">The moment of the recording.</param>
internal sealed record WindowsLogin(
    string Id, string User, string Description, DateTimeOffset Kept)
{
    /// <summary>The most big account of Windows, in characters.</summary>
    public const int MaxUser = 256;

    /// <summary>The most big password of Windows, in characters.</summary>
    public const int MaxPassword = 256;

    /// <summary>The most big description, in characters.</summary>
    public const int MaxDescription = 80;

    /// <summary>Whether <paramref name="id"/> is one admissible: 32
    /// hexadecimal characters, of either case.</summary>
    internal static bool IsId(string? id) =>
        id is { Length: 32 }
        && id.All(Uri.IsHexDigit);

    /// <summary>A new identifier, random.</summary>
    internal static string NewId() => Guid.NewGuid().ToString("N");
}
