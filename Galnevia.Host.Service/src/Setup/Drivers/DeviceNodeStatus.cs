/*
 * Holds a device node's raw status flags and problem code, and derives the started, problem and
 * working checks that the install wait uses by masking Flags.
 */
namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// What Windows says about a software device node's state, as
/// <c>CM_Get_DevNode_Status</c> reports it.
/// </summary>
/// <remarks>
/// The two numbers are what the API gives rather than interpretations of them,
/// because what matters to the driver setup is distinguishing "working" from every
/// other state and naming the state for a person, and both are one mask away from
/// the raw values with nothing lost.
/// </remarks>
/// <param name="Flags">The <c>DN_*</c> state flags.</param>
/// <param name="ProblemCode">The <c>CM_PROB_*</c> code; zero where the node has no problem.</param>
public readonly record struct DeviceNodeStatus(
    uint Flags,
    int ProblemCode)
{
    /// <summary><c>DN_STARTED</c>: the driver is running the device.</summary>
    private const uint DnStarted = 0x0000_0008;
    /// <summary>
    /// The problem bit is tested on its own because a node can be started and still carry it: Flags
    /// 0x408 make IsStarted and HasProblem both true, so IsWorking is false.
    /// </summary>
    private const uint DnHasProblem = 0x0000_0400;

    /// <summary>True when the driver started.</summary>
    public bool IsStarted => (Flags & DnStarted) is not 0;

    /// <summary>True when Windows reports a problem with the node.</summary>
    public bool HasProblem => (Flags & DnHasProblem) is not 0;

    /// <summary>True when the driver is running without a problem.</summary>
    public bool IsWorking => IsStarted && !HasProblem;
}
