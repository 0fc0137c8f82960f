/*
 * Exposes capture facts paired with a condition string for the same capture.
 */
namespace Galnevia.Host.Runtime.Frames;

public interface ICaptureWitness
{
    CaptureFacts Facts { get; }

    string Condition { get; }
}
