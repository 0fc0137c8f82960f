/*
 * Opens a session in open mode as a chain of steps, each returning a StepFailure or null, where
 * the first failure ends the chain. It refuses early when there is no monitor service, no monitor,
 * or no panel for a guest. It then locks the PC, reads and pairs the monitors, configures the
 * injector, shows the panel, arms the guard and starts the streams. RunStepAsync bounds each
 * awaited step with a timeout and turns exceptions into failure results.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Galnevia.Protocol;
using Galnevia.Protocol.Session;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galnevia.Host.Core;

public sealed partial class SessionOrchestrator : ISessionEventSink, IAsyncDisposable
{
    private sealed record MonitorReadyTimeoutEvent(SessionContext Session, uint RequestId, ulong InputEpoch) : Event;

    private async ValueTask<StepFailure?> CheckStreamStartAsync(SessionContext session, string step)
    {
        if (!session.Open) return RequireNoLocalSignIn(step);
        var reported = RequireTheDesktopOfTheClient(session, step);
        // A null result is returned without checking displays; an existing failure is relabelled
        // as a monitor change only when an open display is missing.
        if (reported is null || !await MissingOpenDisplayAsync(session).ConfigureAwait(false)) return reported;
        return reported.Value with
        {
            Reason = EndReason.MonitorsChanged,
            Error = MonitorsChangedDetail,
        };
    }

    private async Task<StepFailure?> OpenPhysicalMonitorsAndLockAsync(SessionContext session)
    {
        // Cleared first so that an early return leaves no layout or displays from an earlier
        // attempt.
        session.Layout = null;
        session.Displays = null;
        if (_physicalMonitors == null)
            return Fail("open mode", StepResult.Failure("the host has no physical monitor service"), false)
                with { Reason = EndReason.ModeUnavailable };
        var current = _physicalMonitors.Current;
        // The pattern matches only a non-null empty list, so a null Current goes on to the read
        // below.
        if (current is { Count: 0 })
            return Fail("open mode", StepResult.Failure("the PC has no monitor"), false)
                with { Reason = EndReason.ModeUnavailable };
        // a session of another account needs the session panel; refuse it before
        // locking the PC and opening streams
        if (_panel == null && session.Request.Guest is not null)
            return Fail("open mode", StepResult.Failure("this host has no panel for a client of another account"), false)
                with { Reason = EndReason.ModeUnavailable };
        var lockFailure = await LockAtTheStartAsync(session).ConfigureAwait(false);
        if (lockFailure is not null) return lockFailure;
        // The revision is taken before the read, so a change raised during the read leaves a newer
        // revision than the one stored here.
        session.MonitorRevisionAtRead = Volatile.Read(in _monitorRevision);
        var monitors = await RunStepAsync(_options.TopologyTimeout,
            _physicalMonitors.ReadNowAsync).ConfigureAwait(false);
        if (!monitors.Succeeded || monitors.Value is null)
        {
            // A read that succeeded with a null value becomes a failure; otherwise the read's own
            // failure or timeout result is kept.
            var detail = monitors.Succeeded
                ? StepResult.Failure("the physical monitors could not be read")
                : monitors.WithoutValue();
            return Fail("open mode", detail, false) with { Reason = EndReason.ModeUnavailable };
        }
        var layout = OpenLayout.Pair(session.Request.Layout, monitors.Value);
        if (!layout.Succeeded)
            return Fail("open mode", layout.WithoutValue(), false) with { Reason = EndReason.ModeUnavailable };
        (session.Layout, session.Displays) = layout.Value;
        session.SelectionMonitors = AvailableSources(session, monitors.Value);
        session.SelectionRevision = 1;
        // Only monitors paired with a display, by adapter LUID and target id, get a rate; a
        // repeated pair overwrites the earlier rate.
        foreach (var monitor in monitors.Value)
    {
            if (session.Displays.Any(display =>
                    display.AdapterLuid == monitor.AdapterLuid && display.TargetId == monitor.TargetId))
            {
                session.PcRates[(monitor.AdapterLuid, monitor.TargetId)] = monitor.RefreshHz;
            }
        }
        var injector = await StepAsync("configure injector", _options.InputTimeout,
            ct => _injector.ConfigureAsync(session.Layout, session.Displays, ct),
            watchLate: true).ConfigureAwait(false);
        if (injector is not null) return injector;
        var panel = await ShowPanelAsync(session).ConfigureAwait(false);
        if (panel is not null) return panel;
        var mode = await SetGuardAsync(InputGuardMode.PassThrough).ConfigureAwait(false);
        if (mode is not null)
        {
            // the guard did not arm: a session of another account does not go on without it
            if (session.Request.Guest is not null)
                return mode.Value with { Reason = EndReason.ModeUnavailable };
            _logger.LogWarning(
                "Session {SessionId}, shown: the input guard does not watch the PC, and every unlock in the session is unclear",
                session.Request.SessionId);
        }
        else
        {
            // Set only when the guard armed, so a guard failure for the client's own account
            // leaves it unset.
            session.GuardWatchingSince = _time.GetTimestamp();
        }
        return await StartStreamsAndNotifyAsync(session).ConfigureAwait(false);
    }

    private async Task<StepResult<T>> RunStepAsync<T>(
        TimeSpan timeout,
        Func<CancellationToken, ValueTask<StepResult<T>>> step,
        bool watchLate = false)
    {
        // The timeout runs on the injected time provider, so a fake provider controls when it
        // fires.
        using var timeoutSource = new CancellationTokenSource(timeout, _time);
        Task<StepResult<T>>? started = null;
        try
        {
            started = step(timeoutSource.Token).AsTask();
            // observe the task even after this call has timed out
            if (!started.IsCompleted)
            {
                // Reading Exception marks a fault that arrives after the timeout as observed, so
                // it is not reported as an unobserved task exception.
                _ = started.ContinueWith(static t => t.Exception,
                    CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
            // WaitAsync stops only the waiting; the step itself goes on unless it honours the
            // token it was given.
            return await started.WaitAsync(timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
        {
            // a step that still succeeds after its timeout is reported as a late event
            if (watchLate && started is not null)
            {
                // Whether the session was open is captured at the timeout, not when the late step
                // completes.
                var open = _session is { Open: true };
                _ = started.ContinueWith(t =>
                {
                    if (t.Result.Succeeded)
                        Enqueue(new LateStepEvent(open));
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
            }
            // For example, a timeout of 1.5 seconds gives "no result within 1500 ms".
            return StepResult<T>.Timeout($"no result within {timeout.TotalMilliseconds:0} ms");
        }
        catch (Exception ex)
        {
            // A cancellation not caused by this timeout, or a throw from step before it returns a
            // task, also ends here as a failure with the exception message.
            return StepResult<T>.Failure(ex.Message);
        }
    }
}
