/*
 * Simulates a workstation lock that holds a lock flag, counts lock requests and reports lock
 * changes to an event sink. LockAsync counts the request first, then locks through Lock and always
 * completes synchronously with success.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Host.Core;

namespace Galnevia.Host.Runtime.Simulation;

public sealed class SimulatedSessionLock : ISessionLock
{
    private readonly ISessionEventSink _events;
    /// <summary>
    /// Volatile so reads from other threads see the latest value.
    /// </summary>
    private volatile bool _locked;
    private int _lockRequests;

    public SimulatedSessionLock(ISessionEventSink events)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
    }

    public bool IsLocked => _locked;

    public int LockRequests => Volatile.Read(ref _lockRequests);

    public ValueTask<StepResult> LockAsync(CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref _lockRequests);
        Lock();
        return ValueTask.FromResult(StepResult.Success);
    }

    public SessionLockState GetState()
    {
        if (!_locked)
            return new SessionLockState(false, InputDesktop.Default);

        return new SessionLockState(true, InputDesktop.Winlogon);
    }

    /// <summary>
    /// Sets the flag silently: it raises no sink event and counts no request.
    /// </summary>
    public void SetLocked(bool locked)
    {
        _locked = locked;
    }

    public void Lock()
    {
        // Set before notifying, so a sink handler that reads IsLocked already sees true.
        _locked = true;
        _events.OnSessionLocked();
    }

    public void Unlock()
    {
        _locked = false;
        _events.OnSessionUnlocked();
    }
}
