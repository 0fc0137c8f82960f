/*
 * Keeps the machine awake while SetRequired holds true; implementations may also hear which
 * encoders are in use, which by default does nothing.
 */
namespace Galnevia.Host.Runtime;

/// <summary>
/// Der Host fordert vom Betriebssystem, dass der Rechner während einer
/// laufenden Freigabe nicht einschläft.
/// </summary>
public interface ISystemAwakeRequest
{
    void SetRequired(bool required);

    /// <summary>
    /// Meldet, welche Encoder gerade zum Kodieren benutzt werden. Standardmäßig
    /// geschieht nichts.
    /// </summary>
    public void EncodersInUse(IReadOnlyCollection<string> encoderNames)
    {
    }
}
