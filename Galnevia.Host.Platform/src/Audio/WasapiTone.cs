/*
 * Plays a ToneProvider on one render endpoint through an NAudio WASAPI player in shared,
 * event-driven mode. The tone starts at construction and stops by itself once the provider has
 * given out all its frames; Dispose stops it early, then disposes the player and the device, which
 * the tone owns from construction.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Galnevia.Host.Platform.Audio;

/// <summary>A quiet tone playing on an endpoint, until it ends or is disposed.</summary>
internal sealed class WasapiTone : IDisposable
{
    private const int LatencyMilliseconds = 40;

    private readonly MMDevice _device;
    private readonly WasapiPlayer _player;
    private int _disposed;

    public WasapiTone(MMDevice device, ToneProvider source)
    {
        _device = device;
        WasapiPlayer? player = null;
        try
        {
            player = new WasapiPlayerBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithEventSync()
                .WithLatency(LatencyMilliseconds)
                .Build();
            player.Init(source);
            player.Play();
            _player = player;
        }
        catch
        {
            // The device handed in is disposed on failure too, since the caller has given it up.
            player?.Dispose();
            device.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            _player.Stop();
            _player.Dispose();
        }
        finally
        {
            _device.Dispose();
        }
    }
}
