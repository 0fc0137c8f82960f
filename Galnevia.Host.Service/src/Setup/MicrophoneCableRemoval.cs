/*
 * Removal report made of lines plus optional values. Given only Lines, RestartRequired is false
 * and Failure is null, which callers can read as no failure recorded.
 */
namespace Galnevia.Host.Service.Setup;

/// <summary>
/// Report of removing the cable.
/// </summary>
public sealed record MicrophoneCableRemoval(IReadOnlyList<string> Lines, bool RestartRequired = false, string? Failure = null)
{
    public IReadOnlyList<string> Lines { get; init; } = Lines;

    public bool RestartRequired { get; init; } = RestartRequired;

    /// <summary>
    /// Set when removal began but could not complete.
    /// </summary>
    public string? Failure { get; init; } = Failure;
}
