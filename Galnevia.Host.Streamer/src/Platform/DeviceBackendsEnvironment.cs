/*
 * Holds what DeviceBackendsFactory needs to build or clean up backends: the data directory, the
 * policy, replaceable makers, and the camera and printer environments. The microphone environment
 * and the speaker backend are made on first request. They are then reused under one lock, so the
 * cleanup pass and the creation pass work on the same objects.
 */
using Galnevia.Host.Platform.Audio.Microphone;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Devices;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer.Platform;

internal sealed class DeviceBackendsEnvironment
{
    public string? DataDirectory { get; init; }

    public CameraBackendEnvironment Camera { get; init; } = new();

    /// <summary>
    /// When set, this wins over the environment derived from DataDirectory and Policy.
    /// </summary>
    public MicrophoneBackendEnvironment? Microphone { get; init; }

    private MicrophoneBackendEnvironment? _microphone;

    internal MicrophoneBackendEnvironment? MicrophoneOfThisPc()
    {
        lock (_gate)
        {
            // ??= keeps the first non-null result. With neither Microphone nor DataDirectory the
            // answer is null on every call.
            return _microphone ??= Microphone
                ?? (DataDirectory == null ? null : new MicrophoneBackendEnvironment
                {
                    DataDirectory = DataDirectory,
                    Options = new()
                    {
                        MakeDefault = Policy.MicrophoneBecomesDefault,
                        CablePreference = PreferenceOf(Policy.MicrophoneCable),
                    },
                });
        }
    }

    /// <summary>
    /// Listed choices map one to one, for example VbCable to VbCable, and any other value falls back
    /// to Auto.
    /// </summary>
    internal static MicrophoneCablePreference PreferenceOf(MicrophoneCableChoice choice) => choice switch
    {
        MicrophoneCableChoice.Galnevia => MicrophoneCablePreference.GalneviaDriver,
        MicrophoneCableChoice.VbCable => MicrophoneCablePreference.VbCable,
        MicrophoneCableChoice.Steam => MicrophoneCablePreference.SteamStreamingMicrophone,
        _ => MicrophoneCablePreference.Auto,
    };

    public Galnevia.Host.Runtime.HostDeviceOptions Policy { get; init; } = new();

    public Func<string, SpeakerBackendOptions, ILogger, StatefulBackend<ISpeakerBackend>> MakeSpeaker { get; init; } =
        (data, options, logger) =>
        {
            var adapter = new SpeakerBackendAdapter(data, logger, options);
            // The delegate runs the adapter's removal and attaches a continuation that excludes
            // ran-to-completion and canceled. So it fires only on a faulted task, whose Exception
            // is therefore set when it is logged.
            return new StatefulBackend<ISpeakerBackend>(adapter, () =>
                adapter.RemoveLeftovers().ContinueWith(task =>
                        logger.LogError(task.Exception.GetBaseException(),
                            "Giving back the sound that an earlier streamer left muted failed: {Error}",
                            task.Exception.GetBaseException().Message),
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default));
        };

    public PrinterBackendEnvironment Printers { get; init; } = new();

    /// <summary>
    /// Built is kept apart from Backend so that a null result, when there is no data directory, is
    /// remembered too and its debug line is logged once.
    /// </summary>
    private (bool Built, StatefulBackend<ISpeakerBackend>? Backend) _speaker;

    internal StatefulBackend<ISpeakerBackend>? Speaker(ILoggerFactory loggers, ILogger log)
    {
        lock (_gate)
        {
            if (!_speaker.Built)
            {
                // Marked built before MakeSpeaker runs, so if that throws, later calls return null
                // instead of trying again.
                _speaker = (true, null);
                if (DataDirectory is { } data)
                {
                    _speaker = (true, MakeSpeaker(data,
                        new() { MuteOutput = Policy.SpeakerMutesThisPc },
                        loggers.CreateLogger("Speaker")));
                    log.LogInformation("Redirection of the sound of this PC is available: {Mute}",
                        Policy.SpeakerMutesThisPc
                            ? "the output of this PC is muted for a session where the sound is not lost by it"
                            : "this PC stays audible");
                }
                else
                {
                    log.LogDebug("Redirection of the sound of this PC is not made: there is no data directory");
                }
            }

            return _speaker.Backend;
        }
    }

    private readonly object _gate = new();
}
