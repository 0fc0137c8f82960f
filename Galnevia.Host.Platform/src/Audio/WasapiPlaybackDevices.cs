/*
 * Gives access to render endpoints: describing the default endpoint and all endpoints, reading and
 * setting mute, and opening a loopback or playing a quiet tone on an endpoint by its ID. Every use
 * of the MMDeviceEnumerator goes through WithEnumerator, which holds one lock. When a call fails
 * with an error that AudioErrors.IsStale accepts, WithEnumerator replaces the enumerator and its
 * notification client and repeats the call once. Device notifications are turned into the
 * parameterless Changed event.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Galnevia.Host.Platform.Audio;

/// <summary>
/// Playback endpoints through Core Audio, for the endpoint-check diagnostics and the test
/// tone. It enumerates render endpoints only.
/// </summary>
/// <remarks>
/// The devices are requested per call, because cached data goes stale while the machine
/// keeps running – a device that was unplugged an hour ago is not there any more. Calls are
/// taken in turn, since the enumerator is not thread-safe on its own.
/// </remarks>
public sealed class WasapiPlaybackDevices : IPlaybackDevices, IDisposable
{
    /// <summary>
    /// The buffer the loopback is filled through, in milliseconds.
    /// </summary>
    public const int DefaultBufferMilliseconds = 40;

    /// <summary>
    /// Tones louder than this are refused in RequireQuiet.
    /// </summary>
    private const double MaxToneDbfs = -60;

    private readonly int _bufferMilliseconds;
    private readonly object _gate = new();
    private MMDeviceEnumerator _enumerator;
    private MMDeviceNotificationClient? _notifications;
    private bool _disposed;

    public WasapiPlaybackDevices(int bufferMilliseconds = DefaultBufferMilliseconds)
    {
        // Buffers under 10 ms are refused.
        ArgumentOutOfRangeException.ThrowIfLessThan(bufferMilliseconds, 10);
        _bufferMilliseconds = bufferMilliseconds;
        _enumerator = new MMDeviceEnumerator();
        Subscribe();
    }

    public event Action? Changed;

    public PlaybackEndpoint? GetDefault()
        => WithEnumerator(enumerator =>
        {
            // When there is no default render endpoint for the console role, the result is null
            // instead of an exception.
            if (!enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, global::NAudio.CoreAudioApi.Role.Console, out var device))
            {
                return null;
            }
            using (device)
            {
                return Describe(device, isDefault: true, withFormat: false);
            }
        });

    public IReadOnlyList<PlaybackEndpoint> GetAll()
        => WithEnumerator(enumerator =>
        {
            string? defaultId = null;
            // Read once before the loop; an endpoint is the default when its ID matches this
            // exactly.
            if (enumerator.TryGetDefaultAudioEndpoint(DataFlow.Render, global::NAudio.CoreAudioApi.Role.Console, out var defaultDevice))
            {
                using (defaultDevice)
                {
                    defaultId = defaultDevice.ID;
                }
            }

            var endpoints = new List<PlaybackEndpoint>();
            // All states, so disabled, unplugged and absent endpoints are listed too.
            using var collection = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.All);
            for (int i = 0; i < collection.Count; i++)
            {
                // Each device is disposed after it is described; the description holds only its
                // ID, name, state and format.
                using var device = collection[i];
                endpoints.Add(Describe(device, string.Equals(device.ID, defaultId, StringComparison.Ordinal), withFormat: true));
            }
            return endpoints;
        });

    public ILoopbackStream OpenLoopback(string endpointId)
    {
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        // The device is fetched under the lock and then owned by the stream, which disposes it;
        // the stream itself is built after the lock is released.
        return new WasapiLoopbackStream(WithEnumerator(enumerator => enumerator.GetDevice(endpointId)), _bufferMilliseconds);
    }

    public bool? GetMute(string endpointId)
    {
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        try
        {
            return WithEnumerator(enumerator =>
            {
                using var device = enumerator.GetDevice(endpointId);
                // A COMException from this read, including one on the retry after a stale
                // enumerator, yields null below.
                return device.AudioEndpointVolume.Mute;
            });
        }
        catch (COMException)
        {
            // No volume interface: there is no mute state to say yes or no about, which the
            // undetermined case is for.
            return null;
        }
    }

    public void SetMute(string endpointId, bool muted)
    {
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        // The bool result exists only because WithEnumerator takes a function, and it is
        // discarded.
        WithEnumerator<bool>(enumerator =>
        {
            using var device = enumerator.GetDevice(endpointId);
            device.AudioEndpointVolume.Mute = muted;
            return true;
        });
    }

    public IDisposable PlayTone(string endpointId, double frequencyHz, double levelDbfs, TimeSpan duration)
    {
        ArgumentException.ThrowIfNullOrEmpty(endpointId);
        // The level is checked before the tone is built; ToneProvider checks the frequency and the
        // duration.
        RequireQuiet(levelDbfs);
        const int sampleRate = 48_000;
        var source = new ToneProvider(frequencyHz, levelDbfs, duration, sampleRate);
        // The device fetched here is handed to WasapiTone along with the tone source.
        return new WasapiTone(WithEnumerator(enumerator => enumerator.GetDevice(endpointId)), source);
    }

    internal static void RequireQuiet(double levelDbfs)
    {
        // Written as a negation so that NaN, for which every comparison is false, is refused too;
        // -60 passes, -59.9 does not.
        if (!(levelDbfs <= MaxToneDbfs))
        {
            throw new ArgumentOutOfRangeException(nameof(levelDbfs), levelDbfs, $"A tone for a check is at most {MaxToneDbfs} dBFS.");
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Unsubscribe();
            // Under the lock, so no call is using the enumerator while it is disposed.
            _enumerator.Dispose();
        }
    }

    private void Subscribe()
    {
        var client = _enumerator.CreateNotificationClient(useSynchronizationContext: false);
        // Default changes are passed on only for render; added, removed and state-changed devices
        // raise Changed whatever their flow.
        client.DefaultDeviceChanged += (_, e) =>
        {
            if (e.Flow == DataFlow.Render)
            {
                RaiseChanged();
            }
        };
        client.DeviceAdded += (_, _) => RaiseChanged();
        client.DeviceRemoved += (_, _) => RaiseChanged();
        client.DeviceStateChanged += (_, _) => RaiseChanged();
        _notifications = client;
    }

    private void Unsubscribe()
    {
        _notifications?.Dispose();
        _notifications = null;
    }

    private void RaiseChanged()
    {
        try
        {
            // A handler's exception is swallowed rather than returned to the notification;
            // handlers after a throwing one in the invocation list are not called.
            Changed?.Invoke();
        }
        catch (Exception)
        {
        }
    }

    private static PlaybackEndpoint Describe(MMDevice device, bool isDefault, bool withFormat)
    {
        // Any state other than these three is reported as NotPresent.
        var state = device.State switch
        {
            DeviceState.Active => PlaybackEndpointState.Active,
            DeviceState.Disabled => PlaybackEndpointState.Disabled,
            DeviceState.Unplugged => PlaybackEndpointState.Unplugged,
            _ => PlaybackEndpointState.NotPresent,
        };

        SoundFormat? format = null;
        // Only active endpoints have a mix format to ask for, and only GetAll asks for it.
        if (withFormat && state == PlaybackEndpointState.Active)
        {
            try
            {
                using var client = device.CreateAudioClient();
                format = WaveFormats.FromWaveFormat(client.MixFormat);
            }
            catch (Exception e) when (e is COMException or NotSupportedException)
            {
                // The endpoint offers no mix format right now – it was unplugged between
                // the state being asked and the client being opened. Shown without it.
            }
        }

        return new PlaybackEndpoint(device.ID, device.FriendlyName, state, isDefault, format);
    }

    private T WithEnumerator<T>(Func<MMDeviceEnumerator, T> call)
    {
        lock (_gate)
        {
            // Checked under the lock, so Dispose cannot run between the check and the call.
            ObjectDisposedException.ThrowIf(_disposed, this);
            try
            {
                return call(_enumerator);
            }
            catch (Exception e) when (AudioErrors.IsStale(e))
            {
                // A stale enumerator is replaced together with its notification client, and the
                // call is repeated once; a second failure propagates.
                Unsubscribe();
                _enumerator.Dispose();
                _enumerator = new MMDeviceEnumerator();
                Subscribe();
                return call(_enumerator);
            }
        }
    }
}
