/*
 * Recognises the virtual camera by two independent tests, and either one is enough. The first is a
 * name that starts with FriendlyName, ignoring case and surrounding blanks. The second is a
 * registered source class identifier equal to SourceClassId. The registry read arrives as a
 * delegate, so it runs only when the name test fails.
 */
namespace Galnevia.Client.Devices.Camera;

/// <summary>
/// Decides whether a capture camera is the program's own virtual camera, by its name or by the media source it registers.
/// </summary>
internal static class GalneviaCameraRecognizer
{
    /// <summary>
    /// The name the virtual camera is presented under. The test is on the prefix of the name, because it may be decorated when more than one device carries it.
    /// </summary>
    public const string FriendlyName = "Galnevia Camera";

    /// <summary>
    /// The registry value under which a driver registers the class identifier of the media source a device offers.
    /// </summary>
    public const string SourceValueName = "CustomCaptureSourceClsid";

    /// <summary>
    /// The class identifier of the virtual camera's media source.
    /// </summary>
    public static readonly Guid SourceClassId = new("846FDFB1-CEC3-4F7C-B32C-0FFDA474A732");

    /// <summary>
    /// Whether a device is the program's own virtual camera, by the name it reports or by its media source registration.
    /// </summary>
    /// <param name="name">The name the device enumerator reports, or nothing when there is none.</param>
    /// <param name="readSourceClassId">Reads the source registration of the device, which is wrapped rather than given the value, because reading it may fail, and a failure only means the device is not recognised that way.</param>
    public static bool IsGalneviaCamera(string? name, Func<string?> readSourceClassId)
    {
        ArgumentNullException.ThrowIfNull(readSourceClassId);

        // A name such as "  galnevia camera #2" matches. A null name skips straight to the registry
        // test.
        if (name is not null && name.AsSpan().Trim().StartsWith(FriendlyName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            // A null or unparseable value fails TryParse and gives false. Guid.TryParse accepts
            // the usual textual forms, braces included, so a braced registration compares equal.
            return Guid.TryParse(readSourceClassId()?.Trim(), out var classId) && classId == SourceClassId;
        }
        catch (Exception)
        {
            // A registration that cannot be read does not name the virtual camera.
            return false;
        }
    }
}
