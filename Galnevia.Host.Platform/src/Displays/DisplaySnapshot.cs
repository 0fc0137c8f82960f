using System.Collections.Generic;

namespace Galnevia.Host.Platform.Displays;

/// <summary>
/// The targets of every render adapter's topology, plus the configured
/// <c>SDC_TOPOLOGY_*</c> mode and how many active paths it left running.
/// </summary>
public sealed record DisplaySnapshot(
    IReadOnlyList<DisplayTarget> Targets,
    string Topology,
    int PathCount);
