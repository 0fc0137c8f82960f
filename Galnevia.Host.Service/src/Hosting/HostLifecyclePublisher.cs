/*
 * Keeps a durable list of host lifecycle events and posts them to the enrolled server. Start and
 * Publish record state changes under _gate. Refresh then turns each change into an event stamped
 * with a generation and a sequence, keeps the newest 16 in State.Pending and saves them to
 * host-lifecycle.json. The background loop started by Start, or Flush at shutdown, calls
 * SendAsync. SendAsync posts one pending event at a time, removes it on success, or sets a retry
 * time. Any failure to read or save the state file turns delivery off for the life of the object.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using Galnevia.Host.Runtime;
using Galnevia.Protocol.Rest;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Service.Hosting;

internal sealed class HostLifecyclePublisher : IDisposable
{
    private readonly object            _gate = new();
    private readonly string            _path;
    private readonly Func<HostConfig?> _read;
    private readonly HttpClient        _http;
    private readonly ILogger           _log;
    private readonly TimeProvider      _clock;
    private readonly Func<string?>     _presence;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Lets only one SendAsync run at a time, so the loop and Flush never post at the same moment.
    /// </summary>
    private readonly SemaphoreSlim     _sending = new(1);
    /// <summary>
    /// Holds at most one permit; Signal releases it to cut the loop's five-second wait short.
    /// </summary>
    private readonly SemaphoreSlim     _wake = new(0, 1);
    /// <summary>
    /// Token source of the send in flight. Refresh cancels it when a newer event or an enrollment
    /// change makes that send stale.
    /// </summary>
    private CancellationTokenSource?   _attempt;
    private State                      _state;
    /// <summary>
    /// Numbers events within a generation; NextGeneration resets it to 0, so the first event of a
    /// generation gets 1.
    /// </summary>
    private long                       _sequence;
    private string                     _kind = "started";
    private bool                       _failed;
    private bool                       _started;
    /// <summary>
    /// Timestamp of the last accepted "resumed", used by the two-second duplicate window in
    /// Publish.
    /// </summary>
    private long?                      _lastResume;
    /// <summary>
    /// The loop skips sending until this time; Flush ignores it.
    /// </summary>
    private DateTimeOffset             _retryAt;
    private Task                       _loop = Task.CompletedTask;

    private HostLifecycleEvent?        _latest;

    private volatile bool    _disposed;
    /// <summary>
    /// Set when a transition is captured but not yet turned into a pending event by Refresh.
    /// </summary>
    private bool             _dirty;
    private DateTimeOffset   _transitionAt;
    private string?          _transitionPresence;

    public HostLifecyclePublisher(string directory, ILogger logger, Func<HostConfig?>? read = null,
        HttpMessageHandler? handler = null, TimeProvider? clock = null, Func<string?>? presence = null)
    {
        _path = Path.Combine(directory, "host-lifecycle.json");
        _log = logger;
        _clock = clock ?? TimeProvider.System;
        _presence = presence ?? (() => null);
        _read = read ?? (() => ReadConfig(directory));
        // Redirects are off and the client timeout is infinite. Each send is bounded by its
        // caller's token instead: three seconds in the loop, the budget in Flush.
        _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };

        try
        {
            _state = JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? throw new JsonException("Empty lifecycle state");
            // Rejects long.MaxValue so the checked increment in NextGeneration cannot overflow,
            // and more than 16 entries to match the cap kept by Refresh.
            if (_state.Generation < 0 || _state.Generation == long.MaxValue ||
                _state.Pending is null || _state.Pending.Length > 16)
                throw new JsonException("Invalid lifecycle state");
        }
        catch (FileNotFoundException)
        {
            _state = new(0, null, []);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            _state = new(0, null, []);
            // Unreadable state starts fresh, but Fail turns delivery off.
            Fail(error);
        }
    }

    private static HostConfig? ReadConfig(string directory)
    {
        // A missing config file yields null, which Refresh treats the same as diagnostics being
        // disabled.
        try { File.GetAttributes(HostConfig.GetPath(directory)); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return null; }
        return HostConfig.Load(directory);
    }

    public void Start(bool background = true)
    {
        lock (_gate)
        {
            // Start takes effect once; later calls, or calls after Dispose, do nothing.
            if (_started || _disposed)
                return;

            _started = true;
            _dirty = true;
            CaptureTransition();
            // Every start opens a new generation, so events from this run never share a generation
            // with events saved by an earlier run.
            NextGeneration();
            Refresh(force: true);
        }

        if (background)
            _loop = Task.Run(RunAsync);
    }

    public void Publish(string kind)
    {
        lock (_gate)
        {
            // Once "shutting-down" is recorded, every later kind is ignored.
            if (!_started || _failed || _disposed || _kind == "shutting-down")
                return;

            if (_kind == kind)
            {
                // A repeated kind only refreshes. The exception is "resumed" more than two seconds
                // after the last one, which counts as a new event: a resume at 0 s and another at
                // 3 s yields two events, one at 1 s is dropped.
                if (kind != "resumed" || _lastResume is { } last &&
                    _clock.GetElapsedTime(last) < TimeSpan.FromSeconds(2))
                {
                    Refresh();
                    return;
                }
            }

            if (kind == "resumed")
                _lastResume = _clock.GetTimestamp();

            _kind = kind;
            _dirty = true;
            CaptureTransition();
            Refresh(force: true);
        }

        Signal();
    }

    public void Flush(TimeSpan budget)
    {
        using var source = new CancellationTokenSource(budget);
        try { SendAsync(source.Token, latestOnly: true).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
    }

    private void NextGeneration()
    {
        _state = _state with
        {
            Generation = Math.Max(checked(_state.Generation + 1), _clock.GetUtcNow().ToUnixTimeMilliseconds())
        };
        _sequence = 0;
    }

    private void CaptureTransition()
    {
        _transitionAt = _clock.GetUtcNow();
        var presence = _presence();
        // Keeps the presence value only when it parses as a 32-hex-digit GUID in "N" form;
        // anything else, including null, is stored as null.
        _transitionPresence = Guid.TryParseExact(presence, "N", out _) ? presence : null;
    }

    private HostConfig? Refresh(bool force = false)
    {
        if (_failed) return null;

        HostConfig? config;
        try { config = _read(); }
        catch (Exception error) when (error is HostConfigException or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        if (config is null || !config.Options.DiagnosticsEnabled)
        {
            // With diagnostics off, pending events and the enrollment are dropped and saved. Force
            // makes this happen even when there is nothing to drop.
            if (force || _state.Enrollment is not null || _state.Pending.Length != 0)
            {
                _attempt?.Cancel();
                _state = _state with { Enrollment = null, Pending = [] };
                _latest = null;
                _dirty = false;
                Save();
            }
            return null;
        }

        // Fingerprints the server URL, device id and secret, so changing any of them starts a new
        // generation and drops events meant for the old enrollment.
        var enrollment = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes($"{config.ServerUrl}\n{config.DeviceId}\n{config.DeviceSecret}")));
        if (_state.Enrollment != enrollment)
        {
            NextGeneration();
            _state = _state with { Enrollment = enrollment, Pending = [] };
            force = true;
        }

        if (force || _dirty)
        {
            _attempt?.Cancel();
            _retryAt = default;
            // When an enrollment change forces an event without a new transition, the event is
            // stamped with the current time.
            if (!_dirty) CaptureTransition();
            _latest = new(_state.Generation, checked(++_sequence), _kind, _transitionAt, _transitionPresence);
            _state = _state with
            {
                Pending = new[] { _latest }.Concat(_state.Pending).Take(16).ToArray()
            };
            Save();
            _dirty = false;
        }

        return _failed ? null : config;
    }

    private void Save()
    {
        try
        {
            // Writes a temp file, flushes it to disk and renames it over the target, so the file
            // holds either the old or the new state in full.
            var tmp = _path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(fs, _state);
                fs.Flush(flushToDisk: true);
            }
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Fail(error);
        }
    }

    private void Fail(Exception error)
    {
        _failed = true;
        _log.LogWarning("Lifecycle delivery is disabled because its durable state could not be read or saved ({Type})", error.GetType().Name);
    }

    private async Task RunAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                // Bounds each pass to three seconds without ending the loop, unless _stop fired.
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                try { await SendAsync(timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested) { }

                // Waits up to five seconds or until Signal, so pending events are retried about
                // every five seconds, subject to _retryAt.
                await _wake.WaitAsync(TimeSpan.FromSeconds(5), _stop.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    internal async Task SendAsync(CancellationToken token, bool latestOnly = false)
    {
        await _sending.WaitAsync(token).ConfigureAwait(false);
        try
        {
        HostConfig? config;
        State sending;
        HostLifecycleEvent item;
        CancellationTokenSource attempt;
        lock (_gate)
        {
            if (_disposed) return;
            config = Refresh();
            sending = _state;
            // The regular send waits for _retryAt; latestOnly does not.
            if (config is null || sending.Pending.Length == 0 || (!latestOnly && _clock.GetUtcNow() < _retryAt)) return;
            // Flush sends only the newest event, and only while it is still pending.
            if (latestOnly && (_latest is null || !sending.Pending.Contains(_latest))) return;

            item = latestOnly ? _latest! : sending.Pending[0];
            attempt = CancellationTokenSource.CreateLinkedTokenSource(token, _stop.Token);
            _attempt = attempt;
        }

        using (attempt)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post,
                    new Uri(HostConfig.ParseServerUrl(config.ServerUrl), "/api/v1/host/lifecycle"));
                request.Headers.TryAddWithoutValidation("X-Device-Id", config.DeviceId);
                request.Headers.TryAddWithoutValidation("X-Device-Secret", config.DeviceSecret);
                request.Content = JsonContent.Create(item);

                using var response = await _http.SendAsync(request, attempt.Token).ConfigureAwait(false);

                lock (_gate)
                {
                    if (_disposed) return;
                    Refresh();
                    // If the enrollment changed while the request was out, its result is thrown
                    // away.
                    if (_state.Enrollment != sending.Enrollment) return;

                    if (response.IsSuccessStatusCode)
                    {
                        // Removes the sent event by record equality, then signals the loop to send
                        // the next one straight away.
                        _state = _state with { Pending = _state.Pending.Where(e => e != item).ToArray() };
                        Save();
                        if (_state.Pending.Length != 0) Signal();
                    }
                    else if (_state == sending)
                    {
                        // Back-off is set only if the state is unchanged since the snapshot. 401,
                        // 403, 404 and 405 wait an hour; other failures wait 30 seconds.
                        _retryAt = _clock.GetUtcNow() +
                            (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or
                             HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
                                ? TimeSpan.FromHours(1)
                                : TimeSpan.FromSeconds(30));
                    }
                }
            }
            catch (HttpRequestException)
            {
                // Transport failures back off 30 seconds, under the same unchanged-state
                // condition.
                lock (_gate) if (_state == sending) _retryAt = _clock.GetUtcNow().AddSeconds(30);
            }
            catch (ObjectDisposedException) when (_disposed)
            {
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && !_stop.IsCancellationRequested)
            {
            }
            finally
            {
                // Clears the field only if a newer send has not already replaced it.
                lock (_gate) if (ReferenceEquals(_attempt, attempt)) _attempt = null;
            }
        }
        }
        finally { _sending.Release(); }
    }

    private void Signal()
    {
        // The permit cap is one, so repeated signals collapse into a single wake-up.
        try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Set under _gate so that Publish and SendAsync, which check it under the same lock,
            // stop queueing and sending.
            _disposed = true;
        }

        _stop.Cancel();
        // Waits for the loop to finish before the HttpClient it uses is disposed.
        _loop.GetAwaiter().GetResult();
        _http.Dispose();
    }

    internal sealed record State(long Generation, string? Enrollment, HostLifecycleEvent[] Pending);
}
