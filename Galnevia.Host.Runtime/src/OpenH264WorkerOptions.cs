/*
 * Holds init-only tuning values for parallel encoding workers, each with a default: timing windows
 * in seconds, CPU-load fractions, and processor counts.
 */
namespace Galnevia.Host.Runtime;

public sealed record OpenH264WorkerOptions
{
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Defaults to 0 because it has no initializer.
    /// </summary>
    public int FixedWorkers { get; init; }
    public double StartGraceSeconds { get; init; } = 3;
    public double PressureSeconds { get; init; } = 3;
    public double SettleSeconds { get; init; } = 2;
    public double TrialSeconds { get; init; } = 4;
    public double DemandGoneSeconds { get; init; } = 8;
    public double CooldownSeconds { get; init; } = 45;
    public double SystemBusyLimit { get; init; } = 0.75;
    public double ProcessBusyLimit { get; init; } = 0.65;
    public double MinimumIdleProcessors { get; init; } = 2;
    public double ExternalCpuEntryProcessors { get; init; } = 0.4;
    /// <summary>
    /// Each exit limit is looser than its entry counterpart: system 0.90 against 0.75, process 0.85
    /// against 0.65, idle processors 1.5 against 2.
    /// </summary>
    public double ExitSystemBusyLimit { get; init; } = 0.90;
    public double ExitProcessBusyLimit { get; init; } = 0.85;
    public double ExitMinimumIdleProcessors { get; init; } = 1.5;
    public double ExternalCpuExitProcessors { get; init; } = 0.5;
    public double MinimumGain { get; init; } = 0.06;
    public double MaximumPresentationLoss { get; init; } = 0.08;
}
