/*
 * Runs one synchronous restore of the recorded changes outside any microphone session. The
 * arguments are checked and the journal is located in the given data directory. Both are handed to
 * a new MicrophoneCleanUp with default options, whose RemoveOnce does the work.
 */
using Galnevia.Host.Platform.Audio.Microphone;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Gives back the changes that an earlier streamer left, without starting a microphone for a session.
/// </summary>
/// <remarks>
/// The call gives the changes back once and waits for it. What cannot be given back is logged and stays
/// written down, so it can be given back again later.
/// </remarks>
internal static class MicrophoneLeftovers
{
    /// <summary>
    /// Gives the changes back once and waits for them to be given back.
    /// </summary>
    /// <param name="logger">Logs what was given back, and the problems.</param>
    /// <param name="createSystem">Opens the audio system of the host. It is given back when the call ends.</param>
    /// <param name="dataDirectory">The data directory of the program, where the record of the changes sits.</param>
    /// <returns>What was given back, or <see langword="null"/> when nothing was written down or the
    /// attempt failed; the problems are logged then.</returns>
    public static MicrophoneRestoreReport? Remove(
        ILogger logger, Func<IMicrophoneAudioSystem> createSystem, string dataDirectory)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(createSystem);
        // A null or empty directory is rejected before any journal is opened.
        ArgumentException.ThrowIfNullOrEmpty(dataDirectory);

        // RemoveOnce passes retrying as false, so an unfinished restore is logged as staying
        // written down for the next start. The audio system opened through createSystem is
        // disposed before the call returns.
        return new MicrophoneCleanUp(createSystem, MicrophoneJournal.InDirectory(dataDirectory), logger).RemoveOnce();
    }
}
