/*
 * The two sources of session changes the supervisor follows. The service is told by the service
 * control manager and passes each change on; a supervisor run in a console gets no such
 * notifications, so it polls the console session and its lock once a second and raises the
 * changes it sees. Both answer the lock and shell questions through SessionStates.
 */
using System.ServiceProcess;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>Base of both sources: the console session and the lock and shell questions.</summary>
internal abstract class WindowsSessionSource : ISessionSource
{
    /// <inheritdoc />
    public int? ActiveConsoleSessionId
    {
        get
        {
            try
            {
                var session = ConsoleSession.ActiveSessionId;
                return session == ConsoleSession.NoSession ? null : (int)session;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                // Not Windows: there is no console session.
                return null;
            }
        }
    }

    /// <inheritdoc />
    public event Action<SupervisorSessionEvent>? Changed;

    /// <inheritdoc />
    public bool? IsLocked(int sessionId) => SessionStates.IsLocked(sessionId);

    /// <inheritdoc />
    public bool ShellRuns(int sessionId) => SessionStates.ShellRuns(sessionId);

    protected void Raise(SupervisorSessionEventKind kind, int sessionId) =>
        Changed?.Invoke(new SupervisorSessionEvent(kind, sessionId));
}

/// <summary>The session changes the service control manager tells the service.</summary>
internal sealed class ServiceSessionSource : WindowsSessionSource
{
    /// <summary>Passes one notification on; the kinds the supervisor does not follow are dropped.</summary>
    public void Publish(SessionChangeReason reason, int sessionId)
    {
        SupervisorSessionEventKind? kind = reason switch
        {
            SessionChangeReason.SessionLock => SupervisorSessionEventKind.Lock,
            SessionChangeReason.SessionUnlock => SupervisorSessionEventKind.Unlock,
            SessionChangeReason.ConsoleConnect => SupervisorSessionEventKind.ConsoleConnect,
            SessionChangeReason.ConsoleDisconnect => SupervisorSessionEventKind.ConsoleDisconnect,
            SessionChangeReason.SessionLogon => SupervisorSessionEventKind.Logon,
            SessionChangeReason.SessionLogoff => SupervisorSessionEventKind.Logoff,
            _ => null,
        };
        if (kind is { } known)
        {
            Raise(known, sessionId);
        }
    }
}

/// <summary>The session changes of a console run, found by looking once a second.</summary>
internal sealed class PollingSessionSource : WindowsSessionSource, IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly Timer _timer;
    private readonly object _gate = new();
    private int? _console;
    private bool? _locked;

    public PollingSessionSource()
    {
        _console = ActiveConsoleSessionId;
        _locked = _console is { } session ? IsLocked(session) : null;
        _timer = new Timer(_ => Poll(), null, Interval, Interval);
    }

    public void Dispose() => _timer.Dispose();

    private void Poll()
    {
        // A tick that finds the previous one still running is skipped.
        if (!Monitor.TryEnter(_gate))
        {
            return;
        }

        try
        {
            var console = ActiveConsoleSessionId;
            if (console != _console)
            {
                if (_console is { } left)
                {
                    Raise(SupervisorSessionEventKind.ConsoleDisconnect, left);
                }

                if (console is { } came)
                {
                    Raise(SupervisorSessionEventKind.ConsoleConnect, came);
                }

                _console = console;
                _locked = null;
            }

            if (console is { } session && IsLocked(session) is { } locked && locked != _locked)
            {
                // The first reading after a change of console only sets the baseline.
                if (_locked is not null)
                {
                    Raise(locked ? SupervisorSessionEventKind.Lock : SupervisorSessionEventKind.Unlock, session);
                }

                _locked = locked;
            }
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }
}
