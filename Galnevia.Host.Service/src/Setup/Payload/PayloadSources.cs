/*
 * The folders the binary carries, as the setup reaches them: a source that says whether a folder
 * is carried and opens it as a zip stream, a source over two delegates (the program hands in the
 * embedded resources), and the unpacking of one zip into a directory that lets no entry out of it.
 */
using System.IO.Compression;

namespace Galnevia.Host.Service.Setup.Payload;

/// <summary>The packed folders, each a zip found by a short name.</summary>
public interface IPayloadSource
{
    /// <summary>Whether the folder is carried.</summary>
    bool Has(string name);

    /// <summary>The zip of the folder, or null where it is not carried. The caller disposes it.</summary>
    Stream? Open(string name);
}

/// <summary>A payload source over the two functions that find and open a folder.</summary>
public sealed class DelegatePayloadSource : IPayloadSource
{
    private readonly Func<string, Stream?> _open;
    private readonly Func<string, bool> _has;

    /// <param name="open">Opens the zip of a folder, or gives null.</param>
    /// <param name="has">Says whether a folder is carried.</param>
    public DelegatePayloadSource(Func<string, Stream?> open, Func<string, bool> has)
    {
        ArgumentNullException.ThrowIfNull(open);
        ArgumentNullException.ThrowIfNull(has);
        _open = open;
        _has = has;
    }

    /// <inheritdoc />
    public bool Has(string name) => _has(name);

    /// <inheritdoc />
    public Stream? Open(string name) => _open(name);
}

/// <summary>Unpacks the zip of one folder.</summary>
public static class PayloadUnpacker
{
    /// <summary>
    /// Writes every file of the zip under <paramref name="targetDirectory"/>, replacing files of the
    /// same name. An entry whose path leads outside the directory fails the whole unpacking before
    /// anything is written.
    /// </summary>
    /// <param name="zip">The zip, or null where the folder is not carried.</param>
    /// <param name="targetDirectory">Where the folder goes.</param>
    /// <param name="name">The folder's name, for the messages.</param>
    public static void Unpack(Stream? zip, string targetDirectory, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(targetDirectory);
        if (zip is null)
        {
            throw new InvalidDataException($"This build of Galnevia does not carry the folder '{name}'.");
        }

        using var archive = new ZipArchive(zip, ZipArchiveMode.Read, leaveOpen: true);
        var root = Path.GetFullPath(targetDirectory);
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // Every destination is worked out first, so a bad entry leaves the directory untouched.
        var files = new List<(ZipArchiveEntry Entry, string Path)>();
        foreach (var entry in archive.Entries)
        {
            var destination = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The folder '{name}' holds the entry '{entry.FullName}', which leads out of '{root}'.");
            }

            // Entries whose name ends in a separator are directories.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            files.Add((entry, destination));
        }

        Directory.CreateDirectory(root);
        foreach (var (entry, destination) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entry.ExtractToFile(destination, overwrite: true);
        }
    }
}
