/*
 * Turns process ids into a short readable list of program names, using an IProgramCatalog that
 * defaults to ProgramCatalog.
 */
using System.Linq;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Processes;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Names the programs behind the processes a watch reported.
/// </summary>
internal sealed class ProgramNamer(IProgramCatalog? catalog = null)
{
    internal const int MaxNamed = 3;

    /// <summary>
    /// Lazy, so the default catalog is created only when a non-empty list first needs names.
    /// </summary>
    private readonly Lazy<IProgramCatalog> _catalog = new(() => catalog ?? new ProgramCatalog());

    /// <summary>
    /// The display names of the programs, without empty ones and duplicates, at most <see cref="MaxNamed"/>
    /// of them followed by how many more there are. Empty when there are no processes.
    /// </summary>
    public string Describe(IReadOnlyList<uint> processIds)
    {
        ArgumentNullException.ThrowIfNull(processIds);
        if (processIds.Count == 0)
        {
            return string.Empty;
        }

        var names = _catalog.Value.Resolve(processIds)
            .Select(static program => program.DisplayName)
            .Where(static name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Distinct keeps the first spelling. So A, b, B, C, D, E becomes A, b, C, D, E, which is
        // described as "A, b, C and 2 more".
        return names.Count > MaxNamed
            ? $"{string.Join(", ", names.Take(MaxNamed))} and {names.Count - MaxNamed} more"
            : string.Join(", ", names);
    }
}
