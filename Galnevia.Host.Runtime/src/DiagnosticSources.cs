using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime;

/// <summary>Something whose frames a diagnostic capture can name the source of.</summary>
public interface IDiagnosticFrameSource
{
    /// <summary>The source, or <see langword="null"/> when there is none.</summary>
    DiagnosticSourceIdentity? DiagnosticSource { get; }
}

/// <summary>Shows on this PC that a diagnostic recording is running.</summary>
public interface IDiagnosticRecordingIndicator
{
    /// <summary>Show the indicator; disposing the result hides it.</summary>
    IDisposable Show(SessionMode mode, byte seconds, Action stop, Action lost);

    /// <summary>Whether the indicator can be shown for the mode.</summary>
    bool Available(SessionMode mode);
}
