/*
 * Carries a print job's result. Success is one shared instance with empty text, and Failure builds
 * a refusal that carries its reason.
 */
namespace Galnevia.Client.Core.Devices;

/// <summary>
///   Whether a job was accepted, and the text saying why the host refused it in case it was
///   not.
/// </summary>
public readonly record struct PrintOutcome(bool Succeeded, string? Text)
{
    public static PrintOutcome Success { get; } = new(true, string.Empty);

    public static PrintOutcome Failure(string text) => new(false, text);
}
