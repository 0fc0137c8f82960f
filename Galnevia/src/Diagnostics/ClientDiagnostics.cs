/*
 * The client's diagnostics on Windows: the shared diagnostics core with the Windows facts of this
 * machine behind its environment reports.
 */
using System.Net.Http;

namespace Galnevia.Client.Diagnostics;

/// <summary>The diagnostics of the client window on Windows.</summary>
internal sealed class ClientDiagnostics : ClientDiagnosticsCore
{
    /// <summary>Builds the log, the reporter and the sender, without network I/O.</summary>
    public ClientDiagnostics(string stateDirectory, string installId, Func<bool> enabled,
        HttpMessageHandler? handler = null, string? logsDirectory = null)
        : base(stateDirectory, installId, enabled, WindowsDiagnosticsFacts.Instance, handler, logsDirectory)
    {
    }
}
