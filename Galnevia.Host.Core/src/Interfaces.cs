/*
 * Contracts the host uses to prepare, activate, restore and release keyboard layouts, to read and
 * watch physical monitors, to start, pause, resume and stop device redirection, and to sign in to
 * Windows.
 */
using Galnevia.Protocol.Session;
namespace Galnevia.Host.Core;
public interface IKeyboardLayouts
{
    event Action<PreparedKeyboardLayout, KeyboardLayoutResult, KeyboardLayoutReason>? StateChanged;
    Task<PreparedKeyboardLayout> PrepareAsync(KeyboardLayoutTable table, CancellationToken cancellationToken);
    bool Activate(PreparedKeyboardLayout layout);
    void Restore();
    Task ReleaseAsync(IReadOnlyCollection<PreparedKeyboardLayout> layouts, CancellationToken cancellationToken);
}
public interface IPhysicalMonitors
{
    IReadOnlyList<PhysicalMonitor> Current { get; }
    event Action<IReadOnlyList<PhysicalMonitor>>? Changed;
    ValueTask<StepResult<IReadOnlyList<PhysicalMonitor>>> ReadNowAsync(CancellationToken cancellationToken);
}
public interface IDeviceRedirection
{
    ValueTask<StepResult> StartAsync(DeviceSessionStart session, CancellationToken cancellationToken);
    ValueTask<StepResult> PauseAsync(CancellationToken cancellationToken);
    ValueTask<StepResult> ResumeAsync(CancellationToken cancellationToken);
    ValueTask<StepResult> StopAsync(CancellationToken cancellationToken);
}
public interface IWindowsSignIn
{
    /// <summary>
    /// The password arrives as UTF-8 bytes rather than a string, and the outcome tells a wrong
    /// password apart from any other failure to sign in.
    /// </summary>
    ValueTask<WindowsSignInOutcome> SignInAsync(string user, ReadOnlyMemory<byte> passwordUtf8, CancellationToken cancellationToken);
}
public enum WindowsSignInOutcome { SignedIn, WrongPassword, CannotSignIn }
public enum StepStatus { Failed, Succeeded, TimedOut }
