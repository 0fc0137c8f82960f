/*
 * Launches a downloaded installer with a data directory and log path.
 */
namespace Galnevia.Host.Service.Updates;

/// <summary>
/// Starts a downloaded installer.
/// </summary>
public interface IUpdateApplier
{
    UpdateStart Start(string downloadedExecutable, string dataDirectory, string logPath);
}
