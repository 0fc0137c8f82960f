/*
 * Puts the sealed logins in place whole or not at all, readable by their owner only, as the
 * vault cache does with its files.
 */
namespace Galnevia.Client.Settings;

internal sealed partial class ProtectedFileLoginStore
{
    /// <summary>
    /// Writes the sealed file through a temporary one that replaces it; the folder is made when it
    /// is missing.
    /// </summary>
    private void WriteAtomically(byte[] sealedLogins)
    {
        var folder = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        Galnevia.Crypto.AtomicFile.Write(FilePath, sealedLogins, overwrite: true, ownerOnly: true);
    }
}
