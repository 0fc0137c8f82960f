using Galnevia.Client.ThisPc;

namespace Galnevia.Client.SelfCheck;

/// <summary>
/// Records the Start-menu shortcut calls instead of creating a file under the
/// user's profile.
/// </summary>
internal sealed class RecordingShortcut : IStartMenuShortcut
{
    /// <summary>Every committed target, in call order.</summary>
    public List<string> Created { get; } = [];

    /// <summary>How many times the entry was removed.</summary>
    public int Removed { get; private set; }

    /// <inheritdoc />
    public void Create(string target) => Created.Add(target);

    /// <inheritdoc />
    public void Remove() => Removed++;
}
