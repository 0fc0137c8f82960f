namespace Galnevia.Protocol.Rest;

/// <summary>
/// An installable build of the host role.
///
/// The module is versioned and released independently of the server: a viewer that stays on one
/// revision while the module moves on is a normal state, not an error, so the two meet at a small
/// published contract rather than at a shared release number.
/// </summary>
/// <param name="Version">The build's informational version, which is what a viewer compares.</param>
/// <param name="FileName">The file name under the update's own URL. Never a path.</param>
/// <param name="Size">In bytes, so a viewer can skip re-reading a file it already has.</param>
/// <param name="Sha256">Lower-case hex, for the same reason.</param>
/// <param name="Commit">
/// The commit the build was taken from, when it was taken from a working tree. Two builds of the
/// same version number can differ, and without this there is no way to tell which one is installed.
/// </param>
/// <param name="Signature">
/// The release signature, base64. It covers the version, the commit, the file name, the size and
/// the hash, so none of those is trusted until this one checks out; the checksum only says the
/// transfer was not corrupted, which is all it was ever going to say.
/// </param>
public sealed record UpdateInfo(
    string Version,
    string FileName,
    long Size,
    string Sha256,
    DateTimeOffset PublishedAt,
    string Commit = null,
    string Signature = null);
