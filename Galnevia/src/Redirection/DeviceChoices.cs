using System;
using System.Collections.Generic;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;

namespace Galnevia.Client.Redirection;

/// <summary>
/// Which of this computer's devices a new session may offer and where each one comes from — the
/// answers to the Session Setup's device pages and the printer dialog (40.03b, 64.04a).
/// </summary>
internal sealed record DeviceChoices
{
    /// <summary>Whether a host's program may make sound through a speaker here at all.</summary>
    public bool PlaySound { get; init; }

    /// <summary>Which speaker, when there is more than one; <see langword="null"/> takes the Windows default (64.04a).</summary>
    public AudioEndpoint? Speaker { get; init; }

    /// <summary>Whether a host's program may hear a microphone of this computer.</summary>
    public bool UseMicrophone { get; init; }

    /// <summary>Which microphone, when there is more than one; <see langword="null"/> takes the Windows default.</summary>
    public AudioEndpoint? Microphone { get; init; }

    /// <summary>The camera offered, or <see langword="null"/> for none (64.04a).</summary>
    public CameraEntry? Camera { get; init; }

    /// <summary>The opening modes the user left checked (56.04b).</summary>
    public IReadOnlyList<NativeCameraMode> CameraModes { get; init; }

    /// <summary>The printers offered for sessions (56.04a before 64.04a); empty for none.</summary>
    public IReadOnlyList<PrinterEntry> Printers { get; init; } = Array.Empty<PrinterEntry>();

    /// <summary>Whether this computer offers anything at all — when not, no dialog is shown (4.0h).</summary>
    public bool LendsAnything => PlaySound || UseMicrophone || Camera is not null || Printers.Count > 0;
}
