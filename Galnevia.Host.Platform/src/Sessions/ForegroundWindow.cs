namespace Galnevia.Host.Platform.Sessions;

/// <summary>
///     What the input desktop's foreground window is.
/// </summary>
/// <remarks>
///     The <see cref="Title" /> is for the viewer to read, and <see cref="ClassName" /> tells what kind of
///     window it is where the title says nothing.
/// </remarks>
public sealed record ForegroundWindow(
    string Title,
    string ClassName,
    int ProcessId,
    string ProcessName,
    bool Hung);
