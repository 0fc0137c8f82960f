/*
 * Resolve reads the session context and one process listing, walks each requested id up to its
 * root program and keeps each root once. Several helper ids of the same program therefore produce
 * a single entry. Find looks up one identity and returns an entry only if the live process still
 * has that exact identity. Both build entries through Describe, which cleans the shown text and
 * attaches the rule verdict judged against the context read in that same call.
 */
namespace Galnevia.Host.Platform.Processes;

/// <summary>
/// Lists the programs the viewer may close, the way it names them.
/// </summary>
/// <remarks>
/// Stateless apart from the seam it reads through, and safe to share.
/// </remarks>
public sealed class ProgramCatalog : IProgramCatalog
{
    private readonly IProcessSystem _system;

    /// <summary>
    /// The catalog over the running machine.
    /// </summary>
    public ProgramCatalog() : this(new WindowsProcessSystem())
    {
    }

    internal ProgramCatalog(IProcessSystem system)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
    }

    /// <inheritdoc />
    public ProgramInfo? Resolve(uint processId)
        => Resolve([processId]).FirstOrDefault();

    /// <inheritdoc />
    public IReadOnlyList<ProgramInfo> Resolve(IEnumerable<uint> processIds)
    {
        ArgumentNullException.ThrowIfNull(processIds);

        // The caller's sequence is enumerated only once. An empty request returns before anything
        // is read from the system.
        var requested = processIds.ToList();
        if (requested.Count == 0) return [];

        var context = _system.GetContext();
        // Every id in this call is resolved against this one listing, so all roots come from the
        // same snapshot.
        var parents = ProgramTree.ParentsOf(_system.List());
        var seen = new HashSet<ProgramIdentity>();
        var programs = new List<ProgramInfo>();
        foreach (var processId in requested)
        {
            var root = ProgramTree.RootOf(_system, parents, processId);
            // Add returns false for an identity already present. For example, ids 10 and 11 that
            // both lead to root 7 give one entry, placed where the first of them was requested.
            if (root is null || !seen.Add(root.Identity)) continue;
            programs.Add(Describe(root, context));
        }
        return programs;
    }

    /// <inheritdoc />
    public ProgramInfo? Find(ProgramIdentity identity)
    {
        var context = _system.GetContext();
        var process = _system.Read(identity.ProcessId);
        // Identity equality compares the creation time as well as the id, so a reused id yields
        // null.
        return process is not null && process.Identity == identity
            ? Describe(process, context)
            : null;
    }

    private ProgramInfo Describe(ProcessFacts process, ProgramContext context)
    {
        var fileName = ProgramNames.FileNameOf(process.ExecutablePath);
        var description = _system.ReadFileDescription(process.ExecutablePath);
        var displayName = ProgramNames.DisplayNameOf(description, process.ExecutablePath, process.Identity.ProcessId);
        var account = ProgramNames.Clean(process.Account, ProgramNames.MaxAccountLength);
        var verdict = ProgramRules.Judge(_system, process, context);
        return new ProgramInfo(
            process.Identity,
            fileName,
            displayName,
            process.SessionId,
            account,
            verdict);
    }
}
