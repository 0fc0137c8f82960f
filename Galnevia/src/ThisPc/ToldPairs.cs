/*
 * Keeps the pair keys the user has already been told about, so a key that arrives again is not
 * announced twice. ToldPairsFile stores them in a text file, one per line. It re-reads the file on
 * every call and rewrites it whole on Remember, under a lock so calls within this process do not
 * interleave. MemoryToldPairs keeps them in a set for this process only. Both compare keys
 * ordinally, so two keys differing only in case are different pairs.
 */
namespace Galnevia.Client.ThisPc;

/// <summary>Which pairs the user already knows about, so the same one arriving again is not told about again.</summary>
internal interface IToldPairs
{
    /// <summary>Whether this pair has been told already on this PC's understanding.</summary>
    bool WasTold(string key);

    /// <summary>Record it, so the next poll's reply does not tell again.</summary>
    void Remember(string key);
}

/// <summary>The keys already told, in the folder's <c>pairs-told.txt</c>: one per line.</summary>
internal sealed class ToldPairsFile : IToldPairs
{
    public const string FileName = "pairs-told.txt";

    // Unbounded, the file would only ever grow.
    private const int Kept = 64;

    private readonly object _gate = new();
    private string _path;

    public ToldPairsFile(string path) => _path = path;

    public bool WasTold(string key)
    {
        lock (_gate) return Read().Contains(key, StringComparer.Ordinal);
    }

    public void Remember(string key)
    {
        lock (_gate)
        {
            // An existing copy of the key is dropped and the key is appended, so remembering it
            // again makes it the newest. With 64 keys stored, adding a new one pushes the oldest
            // line out.
            var kept = Read().Where(line => !string.Equals(line, key, StringComparison.Ordinal))
                .Append(key)
                .TakeLast(Kept)
                .ToArray();

            try
            {
                File.WriteAllLines(_path, kept);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                // The telling does not wait for the record of it.
            }
        }
    }

    private string[] Read()
    {
        try
        {
            // Blank lines are skipped, so a trailing newline never becomes an empty key.
            return File.Exists(_path)
                ? [.. File.ReadAllLines(_path).Where(line => line.Length > 0)]
                : [];
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read counts as empty: every pair reads as not yet told.
            return [];
        }
    }
}

/// <summary>The option off and in tests: nothing remembered past this process, nothing written anywhere.</summary>
internal sealed class MemoryToldPairs : IToldPairs
{
    private readonly HashSet<string> _told = new(StringComparer.Ordinal);

    public bool WasTold(string key)
    {
        // The lock is taken on the set itself, since HashSet is not safe for calls from more than
        // one thread at once.
        lock (_told) return _told.Contains(key);
    }

    public void Remember(string key)
    {
        lock (_told) _told.Add(key);
    }
}
