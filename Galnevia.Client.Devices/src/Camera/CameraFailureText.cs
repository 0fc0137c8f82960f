/*
 * Maps a camera exception to a short sentence a person can read. Describe first reads an HRESULT
 * from a SharpGenException or COMException. A negative one goes through ForHResult, which looks it
 * up in four fixed sets and one lone code and then appends the code in hex. Any other exception is
 * described by its type, or by its own message after Clean turns control characters into spaces
 * and cuts the text at MaxLength. ForHResult can also be called directly with a code that a source
 * or sink returned.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Turns a camera error into the sentence a person sees on the place where the camera would be, like "the camera is in use by another program" instead of the code the camera handed back.
/// </summary>
/// <remarks>
/// The code stays in the sentence because it is the fastest thing to put into a support chat.
/// </remarks>
internal static class CameraFailureText
{
    /// <summary>
    /// How much of a camera's own explanation a sentence may carry, since it is machine-generated at times and pasted into a message.
    /// </summary>
    private const int MaxLength = 200;

    /// <summary>
    /// The codes that mean the camera refuses its use.
    /// </summary>
    private static readonly HashSet<int> Blocked =
    [
        unchecked((int)0xC00DB798),
        unchecked((int)0x80070005)
    ];

    /// <summary>
    /// The codes that mean the camera went away.
    /// </summary>
    private static readonly HashSet<int> Gone =
    [
        unchecked((int)0xC00D3EA2),
        unchecked((int)0xC00D36D5),
        unchecked((int)0xC00DABE0),
        unchecked((int)0x8007048F),
        unchecked((int)0x80070002),
        unchecked((int)0x80070003),
        unchecked((int)0x80070015),
        unchecked((int)0x800701B1)
    ];

    /// <summary>
    /// The codes that mean somebody else holds the camera.
    /// </summary>
    private static readonly HashSet<int> InUse =
    [
        unchecked((int)0xC00D3EA3),
        unchecked((int)0xC00D3704),
        unchecked((int)0xC00D4E24),
        unchecked((int)0x80070020),
        unchecked((int)0x80070021)
    ];

    /// <summary>
    /// The codes that mean the camera did not take the request.
    /// </summary>
    private static readonly HashSet<int> NotAccepted =
    [
        unchecked((int)0xC00D36B4),
        unchecked((int)0xC00D3E8C),
        unchecked((int)0xC00D3E98),
        unchecked((int)0xC00D36B9)
    ];

    /// <summary>
    /// Says what a failure means, reading the camera's own code when the failure carries one.
    /// </summary>
    /// <param name="exception">The failure to put into words.</param>
    /// <returns>A sentence ready to put after "camera ... stopped working".</returns>
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // SharpGenException and COMException both carry a HRESULT, but neither derives from the other.
        int? code = HResultOf(exception);
        // Only a negative code takes the code path. A COM exception that carries zero or another
        // success code falls through to the type and message checks below, like any other
        // exception.
        if (code is int hresult && IsFailureCode(hresult))
        {
            return ForHResult(hresult);
        }

        // Exceptions of other kinds are never read for their HResult property, so an IOException,
        // for example, is described by its message even when it carries a failure code.
        return exception switch
        {
            TimeoutException => "the camera did not answer in time",
            CameraHasNoModeException => "the camera has no picture size that can be used",
            _ => "the camera stopped working: " + Clean(exception.Message)
        };
    }

    /// <summary>
    /// Says what a single camera error code means.
    /// </summary>
    /// <param name="hresult">The HRESULT a source or a sink returned.</param>
    public static string ForHResult(int hresult)
    {
        // The code is printed as eight uppercase hex digits of its two's-complement bits. For
        // example, -1 is in none of the sets, so it reads as "the camera stopped working (error
        // 0xFFFFFFFF)".
        return $"{CauseOf(hresult)} (error 0x{hresult:X8})";
    }

    /// <summary>
    /// The plain words for a camera error code.
    /// </summary>
    private static string CauseOf(int hresult)
    {
        // No code appears in more than one set, so the order of these checks changes no result
        // today. A code added to two sets would take the words of the earlier check.
        if (Blocked.Contains(hresult))
            return "the camera is blocked: Windows or its privacy settings do not let this program use it";
        if (Gone.Contains(hresult))
            return "the camera was unplugged or switched off";
        if (InUse.Contains(hresult))
            return "the camera is in use by another program";
        if (NotAccepted.Contains(hresult))
            return "the camera does not deliver the picture format that was asked for";
        if (hresult == unchecked((int)0x8007000E))
            return "there is not enough memory to capture from the camera";
        // Any other failure code still gets a sentence, and ForHResult still appends the code
        // itself.
        return "the camera stopped working";
    }

    /// <summary>
    /// Reads the HRESULT out of either kind of COM failure the stack produces.
    /// </summary>
    /// <returns>The HRESULT of a failure that carries one, and nothing for one that does not.</returns>
    private static int? HResultOf(Exception exception) => exception switch
    {
        SharpGenException sharpGen => sharpGen.ResultCode.Code,
        COMException comException => comException.HResult,
        _ => null
    };

    /// <summary>
    /// Tells a failure code apart from a success code that something handed back as its exception anyway.
    /// </summary>
    /// <param name="code">The code that travelled with an exception.</param>
    /// <remarks>
    /// Non-negative HRESULT values are success codes, so treating them as failures would say "the camera stopped working (error 0x00000000)" of something that did not fail at all.
    /// </remarks>
    private static bool IsFailureCode(int code)
    {
        // The sign bit of an HRESULT is its severity bit, so as an int every failure code is
        // negative and every success code is zero or positive.
        return code < 0;
    }

    /// <summary>
    /// Takes a camera's own explanation down to a sentence that can be read and pasted.
    /// </summary>
    /// <param name="text">The explanation as it arrived, which may be nothing at all.</param>
    private static string Clean(string? text)
    {
        // Null, empty and whitespace-only messages all give the same fixed words.
        if (string.IsNullOrWhiteSpace(text))
            return "no reason was given";

        // Control characters such as line breaks become spaces, and long explanations are cut off.
        var builder = new System.Text.StringBuilder(Math.Min(text.Length, MaxLength));
        // The loop stops once MaxLength characters have been appended, so a 500-character message
        // keeps its first 200. Each line break counts as the space it became.
        foreach (char character in text)
        {
            if (builder.Length >= MaxLength)
                break;
            builder.Append(char.IsControl(character) ? ' ' : character);
        }
        // Trimming comes after the cut, so the result is at most MaxLength characters and loses
        // the spaces that leading or trailing line breaks turned into.
        return builder.ToString().Trim();
    }
}
