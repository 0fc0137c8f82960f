/*
 * One snapshot of the three microphone consent values the registry holds: the machine's, the
 * user's and the desktop apps' switch. Each is the raw "Value" string, or null where none is set;
 * MicrophonePrivacy reads and judges them.
 */
namespace Galnevia.Client.Devices.Audio.Engine;

/// <summary>
/// The microphone's consent switches as read from the registry; <c>default</c> is a store with nothing set.
/// </summary>
/// <param name="Device">The machine-wide "Microphone access" switch.</param>
/// <param name="User">The per-user "Let apps access your microphone" switch.</param>
/// <param name="DesktopApps">The per-user "Let desktop apps access your microphone" switch.</param>
internal readonly record struct PrivacySwitches(string? Device, string? User, string? DesktopApps);
