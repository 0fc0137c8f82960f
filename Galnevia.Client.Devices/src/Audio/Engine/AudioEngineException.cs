/*
 * Turns failures of the sound system into a small set of kinds, and turns a kind into the one
 * sentence the user sees. From wraps any exception, classifying it by HResult and taking a
 * NotSupportedException as an unsupported format. Describe picks a sentence by kind, direction and
 * operating system, names the device when a name is known, and flattens the result onto one line.
 * The endpoint controller calls From through FailLocked and then Describe.
 */
using System.Text;

namespace Galnevia.Client.Devices.Audio.Engine;

/// <summary>
/// A failure of the sound system with its kind named: the HRESULT values of the sound of Windows are classified
/// into kinds, so that an endpoint controller checks no codes itself.
/// </summary>
/// <remarks>
/// The detail keeps the text the platform offered for a refusal, so that the refusal of an endpoint can say which
/// privacy switch of Windows is off.
/// </remarks>
internal sealed class AudioEngineException(
    AudioFailureKind kind,
    string message,
    Exception? innerException = null,
    string? detail = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// The codes are kept as uint so they can be compared with an HResult after an unchecked cast.
    /// </summary>
    private const uint AccessDenied = 0x80070005;
    private const uint NotFound = 0x80070490;
    private const uint DeviceInvalidated = 0x88890004;
    private const uint UnsupportedFormat = 0x88890008;
    private const uint DeviceInUse = 0x8889000A;
    private const uint EndpointCreateFailed = 0x8889000F;
    private const uint ServiceNotRunning = 0x88890010;
    private const uint RpcServerUnavailable = 0x800706BA;
    private const uint ServiceNotActive = 0x80070426;
    private const uint ResourcesInvalidated = 0x88890026;

    public AudioFailureKind Kind { get; } = kind;

    /// <summary>The platform's own words for the refusal, only for <see cref="AudioFailureKind.AccessDenied" />.</summary>
    public string? Detail { get; } = detail;

    /// <summary>Maps one HRESULT of the sound of Windows to a kind the user can act on.</summary>
    public static AudioFailureKind Classify(int hresult)
    {
        // HResult is a signed int, so the value is reinterpreted as uint before matching; any code
        // not listed falls to Other.
        return unchecked((uint)hresult) switch
        {
            DeviceInvalidated or ResourcesInvalidated => AudioFailureKind.Unplugged,

            DeviceInUse => AudioFailureKind.InUse,

            AccessDenied => AudioFailureKind.AccessDenied,

            UnsupportedFormat => AudioFailureKind.UnsupportedFormat,

            // "Element not found": the endpoint that the watcher named can be gone already, which reads as an
            // endpoint that is not there, the same outcome as naming one that never was.
            NotFound or EndpointCreateFailed => AudioFailureKind.NotFound,

            // The Windows Audio service is stopped or cannot be reached.
            ServiceNotRunning or RpcServerUnavailable or ServiceNotActive => AudioFailureKind.ServiceNotRunning,

            _ => AudioFailureKind.Other,
        };
    }

    /// <summary>Wraps any failure of the platform for an endpoint controller; a failure that is one already passes unchanged.</summary>
    public static AudioEngineException From(Exception exception, Func<string?>? detail = null)
    {
        // An exception that is already classified passes through unchanged, so FailLocked can take
        // both the engine's exceptions and the controller's own.
        if (exception is AudioEngineException own)
        {
            return own;
        }

        // This check comes before the HResult, so a refused format keeps its kind and message
        // whatever HResult the exception carries.
        if (exception is NotSupportedException)
        {
            // The engine refused the format of the device: its own message serves as the detail.
            return new AudioEngineException(
                    AudioFailureKind.UnsupportedFormat, exception.Message, exception, exception.Message);
        }

        var kind = Classify(exception.HResult);
        string? at = null;
        // The detail callback is asked only for an access refusal, and a callback that throws
        // simply leaves no detail.
        if (kind == AudioFailureKind.AccessDenied && detail is not null)
        {
            try
            {
                at = detail();
            }
            catch (Exception)
            {
            }
        }

        // The message keeps the code in hex; for example, an HResult of -1 appends (0xFFFFFFFF).
        // Describe shows the message only in the UnsupportedFormat and Other sentences.
        return new AudioEngineException(
            kind, $"{exception.Message} (0x{unchecked((uint)exception.HResult):X8})", exception, at);
    }
}

/// <summary>
/// The user-facing text of one failure of a device, independent of the desktop shell.
/// </summary>
internal static class AudioFailureText
{
    /// <summary>
    /// The advice shown for a refused microphone when the refusal cannot be read any closer than this: one of
    /// the privacy switches of Windows in its settings.
    /// </summary>
    internal const string DefaultPrivacyAdvice =
        "switch on \"Let desktop apps access your microphone\" in Settings > Privacy & security > Microphone.";

    /// <summary>
    /// Writes one failure as one sentence for the user: it names the device but no code, and when a privacy switch
    /// of Windows is the reason, it says what to switch on. The sentence is flattened onto one line.
    /// </summary>
    public static string Describe(
        AudioFailureKind kind, AudioEndpointKind endpointKind, string? name, string? message = null,
        string? detail = null, AudioFailureSystem? system = null)
    {
        var capture = endpointKind == AudioEndpointKind.Capture;
        var subject = Subject(capture, name);
        // Passing a system chooses the Mac or Windows wording regardless of the platform the code
        // runs on; null takes the current platform.
        if ((system ?? ThisSystem) == AudioFailureSystem.Mac)
        {
            return OneLine(OnTheMac(kind, capture, subject, message));
        }

        // NoEndpoint and ServiceNotRunning name no device, the microphone refusal gives the
        // platform's detail or the default advice, and every other kind names the subject.
        var text = kind switch
        {
            AudioFailureKind.NoEndpoint => capture
                ? "There is no microphone on this PC."
                : "There is no sound output on this PC.",

            AudioFailureKind.NotFound => $"{subject} cannot be found: it is not connected, or it is switched off in Windows.",

            AudioFailureKind.Unplugged => $"{subject} stopped working: it was unplugged, switched off or reconfigured.",

            AudioFailureKind.InUse => $"{subject} cannot be used: another program has taken it for its own use.",

            AudioFailureKind.AccessDenied when capture =>
                "Windows does not let programs use the microphone: " + (detail ?? DefaultPrivacyAdvice),

            AudioFailureKind.AccessDenied =>
                $"{subject} cannot be used: Windows refused access to it.{(detail is null ? string.Empty : " " + detail)}",

            AudioFailureKind.UnsupportedFormat =>
                $"{subject} works in a format that cannot be used" + (string.IsNullOrWhiteSpace(message) ? "." : $": {message}"),

            AudioFailureKind.ServiceNotRunning => "The audio service of Windows is not running.",

            _ => $"{subject} could not be used" + (string.IsNullOrWhiteSpace(message) ? "." : $": {message}"),
        };
        // Example: Unplugged for a capture device named "USB Mic" reads: The microphone "USB Mic"
        // stopped working: it was unplugged, switched off or reconfigured.
        return OneLine(text);
    }

    public static string Describe(AudioEngineException error, AudioEndpointKind endpointKind, string? name, AudioFailureSystem? system = null)
    {
        // The exception's own message and detail are used, so an Other failure shows the
        // platform's message together with its code.
        return Describe(error.Kind, endpointKind, name, error.Message, error.Detail, system);
    }

    /// <summary>
    /// The same failure spoken for macOS: the sound system is named coreaudiod, the microphone refusal points at
    /// the one privacy switch, and the detail stays out of it.
    /// </summary>
    private static string OnTheMac(AudioFailureKind kind, bool capture, string subject, string? message)
    {
        return kind switch
        {
            AudioFailureKind.NoEndpoint => capture
                ? "There is no microphone on this Mac."
                : "There is no sound output on this Mac.",

            AudioFailureKind.NotFound => $"{subject} cannot be found: it is not connected, or it is no longer among the outputs in the Sound settings of macOS.",

            AudioFailureKind.Unplugged => $"{subject} stopped working: it was unplugged, switched off or reconfigured.",

            AudioFailureKind.InUse => $"{subject} cannot be used: another program has taken it for its own use.",

            AudioFailureKind.AccessDenied when capture =>
                "macOS does not let Galnevia use the microphone: switch it on in System Settings > Privacy & Security > Microphone.",

            AudioFailureKind.AccessDenied =>
                $"{subject} cannot be used: macOS refused access to it.",

            AudioFailureKind.UnsupportedFormat =>
                $"{subject} works in a format that cannot be used" + (string.IsNullOrWhiteSpace(message) ? "." : $": {message}"),

            AudioFailureKind.ServiceNotRunning => "The sound of macOS (coreaudiod) does not answer.",

            _ => $"{subject} could not be used" + (string.IsNullOrWhiteSpace(message) ? "." : $": {message}"),
        };
    }

    /// <summary>The sound system this build runs on: macOS on a Mac, Windows everywhere else.</summary>
    private static AudioFailureSystem ThisSystem => OperatingSystem.IsMacOS() ? AudioFailureSystem.Mac : AudioFailureSystem.Windows;

    /// <summary>Names the device: the word for the direction, followed by the device's name in quotes when there is one.</summary>
    private static string Subject(bool capture, string? name)
    {
        var noun = capture ? "The microphone" : "The speakers";
        // Example: a capture device named "  Headset " gives The microphone "Headset", while a
        // null or blank name gives just The microphone.
        return string.IsNullOrWhiteSpace(name) ? noun : noun + " \"" + name.Trim() + "\"";
    }

    /// <summary>
    /// Flattens the sentence onto one line, for the caption: every run of control characters and whitespace,
    /// line breaks included, collapses into one space.
    /// </summary>
    private static string OneLine(string text)
    {
        var builder = new StringBuilder(text.Length);
        var pending = false;
        foreach (var character in text)
        {
            if (char.IsControl(character) || char.IsWhiteSpace(character))
            {
                // A space is owed only once some text exists, so leading whitespace is dropped,
                // and it is written only before the next visible character, so trailing whitespace
                // is dropped too; for example, "a \r\n b " becomes "a b".
                pending = builder.Length > 0;
                continue;
            }

            if (pending)
            {
                builder.Append(' ');
                pending = false;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }
}
