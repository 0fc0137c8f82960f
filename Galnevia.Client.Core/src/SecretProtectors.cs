/*
 * The protection the client gives what it keeps on disk for the user alone: a 256-bit key in a
 * file of the state folder that only this user may read (FileKeySecretProtector), one key file per
 * folder and name, shared by every store that asks for the same one.
 */
namespace Galnevia.Client.Core;

/// <summary>Hands out the per-user protection of a state folder.</summary>
public static class SecretProtectors
{
    /// <summary>The protector for <paramref name="purpose"/>, its key kept as <paramref name="keyFileName"/> in <paramref name="folder"/>.</summary>
    public static ISecretProtector For(string purpose, string folder, string keyFileName = FileKeySecretProtector.DefaultKeyFileName)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentException.ThrowIfNullOrEmpty(keyFileName);
        return new FileKeySecretProtector(Path.Combine(folder, keyFileName), purpose);
    }
}
