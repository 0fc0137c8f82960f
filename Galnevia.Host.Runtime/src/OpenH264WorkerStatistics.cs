/*
 * Immutable snapshot of encoder worker count, trial and reconfiguring flags, reason and a CPU
 * sample.
 */
namespace Galnevia.Host.Runtime;

public sealed record OpenH264WorkerStatistics(
    int ConfiguredWorkers,
    bool Trial,
    bool Reconfiguring,
    string Reason,
    HostCpuSample Cpu);
