/*
 * Walks the parent links of one process snapshot in both directions. RootOf climbs to the oldest
 * ancestor still running the same file. DescendantsOf searches breadth-first below that root for
 * processes running the same file, and ParentsOf builds the id-to-parent map RootOf needs.
 * Creation times are compared at every step so that a reused process id is never taken for a
 * relative.
 */
using System.Collections.Frozen;

namespace Galnevia.Host.Platform.Processes;

/// The part of a program's tree that may be ended with it: its descendants only, and only while
/// they still run the same file. Nothing here climbs above the program, because above it is the
/// shell that started it.
internal static class ProgramTree
{
    /// How far to follow the parent chain before giving up.
    private const int MaxClimb = 64;

    /// How many processes to look at, however many points back at it.
    private const int MaxVisited = 4096;

    /// <summary>
    /// Returns null when the starting process cannot be read. Example: app.exe 300 has parent 200,
    /// an app.exe started earlier, whose parent 100 runs another file. The climb takes one step and
    /// returns 200.
    /// </summary>
    public static ProcessFacts? RootOf(IProcessSystem system, IReadOnlyDictionary<uint, uint> parents, uint processId)
    {
        var current = system.Read(processId);
        for (var climbed = 0; current is not null && climbed < MaxClimb; climbed++)
        {
            if (!parents.TryGetValue(current.Identity.ProcessId, out var parent) || parent == 0)
            {
                break;
            }

            // A process listed as its own parent would otherwise be climbed to again and again.
            if (parent == current.Identity.ProcessId)
            {
                break;
            }

            var above = system.Read(parent);
            if (above is null || !SamePath(above, current))
            {
                break;
            }

            // A parent that started no earlier than its child holds an id handed out again, so it
            // is not the real parent.
            if (above.Identity.CreationTime >= current.Identity.CreationTime)
            {
                break;
            }

            current = above;
        }

        return current;
    }

    /// The processes that stand below <paramref name="root"/>, each one still the program.
    public static IReadOnlyList<ProcessFacts> DescendantsOf(
        IProcessSystem system, IReadOnlyList<ProcessEntry> snapshot, ProcessFacts root)
    {
        // Self-parented entries are dropped so that a process is never its own child.
        var childrenOf = snapshot
            .Where(entry => entry.ProcessId != entry.ParentProcessId)
            .ToLookup(entry => entry.ParentProcessId, entry => entry.ProcessId);

        var found = new List<ProcessFacts>();
        var seen = new HashSet<uint> { root.Identity.ProcessId };
        var frontier = new Queue<ProcessFacts>();
        frontier.Enqueue(root);

        // Children running another file are still searched below, so a same-file grandchild under
        // a helper is found. The root itself is never in the result. The walk stops once 4096 ids
        // have been seen.
        while (frontier.Count > 0 && seen.Count < MaxVisited)
        {
            var current = frontier.Dequeue();
            foreach (var childId in childrenOf[current.Identity.ProcessId])
            {
                if (!seen.Add(childId))
                {
                    continue;
                }

                var child = system.Read(childId);
                if (child is null || child.Identity.CreationTime <= current.Identity.CreationTime)
                {
                    continue;
                }

                if (SamePath(child, root))
                {
                    found.Add(child);
                }

                frontier.Enqueue(child);
            }
        }

        return found;
    }

    public static Dictionary<uint, uint> ParentsOf(IReadOnlyList<ProcessEntry> snapshot)
    {
        var parents = new Dictionary<uint, uint>(snapshot.Count);
        foreach (var entry in snapshot)
        {
            // A repeated id keeps its last entry.
            parents[entry.ProcessId] = entry.ParentProcessId;
        }

        return parents;
    }

    private static bool SamePath(ProcessFacts a, ProcessFacts b) =>
        string.Equals(a.ExecutablePath, b.ExecutablePath, StringComparison.OrdinalIgnoreCase);
}
