using Galnevia.Client.Core;
using Galnevia.Client.Input;
using Galnevia.Client.Redirection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Drawing;

namespace Galnevia.Client.Sessions;

/// <summary>
/// The shell's collaborators for one session, carried behind one value rather than
/// a long signature.
/// </summary>
internal sealed class SessionControllerOptions
{
    /// <summary>The enhanced-picture controls, viewer side.</summary>
    public VideoUpscaler Upscaler { get; init; }

    /// <summary>Viewer-side diagnostics for the video path.</summary>
    public ILogger VideoLog { get; init; } = NullLogger.Instance;

    /// <summary>The keys toggling the host's desktop lock against this instance.</summary>
    public Func<Galnevia.Protocol.Session.LockKeys>? ReadLockKeys { get; init; }

    /// <summary>The Windows keyboard layouts the viewer presses with.</summary>
    public WindowsKeyboardLayoutSource? KeyboardLayouts { get; init; }

    /// <summary>
    /// Brings a moved session back, answering with the rebuilt session and the
    /// device lends it inherited.
    /// </summary>
    public Func<SessionMove, CancellationToken, Task<SessionReturned>>? ComeBack { get; init; }

    /// <summary>
    /// The continuation once a handed-away session comes back: the shell starts
    /// driving the returned session.
    /// </summary>
    public Func<IClientSession, Task>? Returned { get; init; }

    /// <summary>The display area the fitting decisions are computed against.</summary>
    public Rectangle? WorkArea { get; init; }

    /// <summary>The address the session reports connect progress against.</summary>
    public string? Target { get; init; }

    /// <summary>The shell's pointer - the host's cursor in the local picture.</summary>
    public ILocalPointer? LocalPointer { get; init; }

    /// <summary>The clock the input paths stamp with.</summary>
    public Func<long>? Timestamp { get; init; }

    /// <summary>
    /// The shell's device sources lent to the session.
    /// </summary>
    public LentDevices? Devices { get; init; }

    /// <summary>
    /// How long the breaking reason holds the window after the session ends.
    /// </summary>
    public TimeSpan EndedBannerTime { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Whether the low-level keyboard hook runs.
    /// </summary>
    public bool InstallKeyboardHook { get; init; } = true;

    /// <summary>
    /// The minimum gap between pointer movements sent to the host.
    /// </summary>
    public TimeSpan PointerCadence { get; init; } = TimeSpan.FromMilliseconds(4);

    /// <summary>Whether the viewer windows are shown - off for headless runs.</summary>
    public bool ShowWindows { get; init; } = true;

    /// <summary>
    /// How long a host's notice holds before it retires.
    /// </summary>
    public TimeSpan NoticeTime { get; init; } = TimeSpan.FromSeconds(6);
}
