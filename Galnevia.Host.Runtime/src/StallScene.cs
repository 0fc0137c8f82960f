/*
 * Declares the contract for the scene that covers the window's place when frames stop arriving,
 * and the small byte-sized enums that label stage workers, busy stages, rate-cut causes and stall
 * steps.
 */
namespace Galnevia.Host.Runtime;

/// <summary>
/// What keeps the window's spot covered when sent frames have stopped.
/// </summary>
public interface IStallScene
{
    /// <summary>What is known about why there is no screen.</summary>
    GuardHealth Guard { get; }

    /// <summary>What kind of scene it is.</summary>
    string Describe();
}

#region StageWorker

/// <summary>Which worker a stage runs on.</summary>
public enum StageWorker : byte
{
    /// <summary>None.</summary>
    None = 0,

    /// <summary>The graphics card.</summary>
    GraphicsCard = 1,

    /// <summary>The processor.</summary>
    Processor = 2,
}
#endregion

#region BusyStage

/// <summary>
/// Which stage's rate is being matched right now for a busy reason.
/// </summary>
public enum BusyStage : byte
{
    /// <summary>
    /// 0, the default of an unset value, means no stage.
    /// </summary>
    None = 0,

    Capture = 1,

    Preparation = 2,

    Encoding = 3,
}
#endregion

/// <summary>Why the frame rate was cut.</summary>
public enum RateCause : byte
{
    None = 0,
    SoftwareEncoding = 1,
    HostBusy = 2,
    ClientDecoder = 3,
}

/// <summary>Where a stall is: starting, lasting or over.</summary>
internal enum StallStep
{
    Began = 0,
    GoesOn = 1,
    Ended = 2,
}
