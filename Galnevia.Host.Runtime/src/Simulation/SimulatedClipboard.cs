/*
 * Stands in for the system clipboard in tests, with all state changed under one lock. Copy acts as
 * the user: it replaces the content, clears the put-ownership flag and queues a Changed
 * notification. Put acts as the engine: it replaces the content, sets the flag and appends to the
 * log, but queues nothing. Refresh counts the poll and, unless the last write was a Put, queues
 * the current content again. Notifications are chained as continuations on one task, so handlers
 * run on the thread pool, one after another, in the order they were queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galnevia.Protocol.Session;
using Galnevia.Transport.Clipboard;

namespace Galnevia.Host.Runtime.Simulation;

/// <summary>
/// A test double for <see cref="ISystemClipboard"/>: an in-memory pasteboard
/// a test sets as if the user had copied (<see cref="Copy"/>) and inspects
/// for everything the streaming engine put (<see cref="Content"/>,
/// <see cref="PutSoFar"/>). Thread-safe; <see cref="Changed"/> is raised
/// asynchronously, in the order the changes happened.
/// </summary>
public sealed class SimulatedClipboard : ISystemClipboard
{
    /// <summary>
    /// Guards both the pasteboard state and the order of the dispatched
    /// change notifications.
    /// </summary>
    private readonly Lock _gate = new Lock();

    /// <summary>
    /// An ordered, append-only log appended only to under <see cref="_gate"/>
    /// from <see cref="Put"/>, so a write is immediately visible.
    /// </summary>
    private readonly List<ClipboardContent> _put = [];

    /// <summary>
    /// The content the pasteboard reads; only read or written under
    /// <see cref="_gate"/>.
    /// </summary>
    private ClipboardContent _content = ClipboardContent.Empty;

    /// <summary>
    /// The tail of the ordered chain of scheduler-dispatched change
    /// notifications. Only read or written under <see cref="_gate"/>.
    /// </summary>
    private Task _raised = Task.CompletedTask;

    /// <summary>
    /// <see langword="true"/> from the instant a <see cref="Put"/> has made
    /// the host the current owner until the user next copies; drives the
    /// self-copy suppression in <see cref="Refresh"/>. Only read or written
    /// under <see cref="_gate"/>.
    /// </summary>
    private bool _ownedByPut;

    /// <inheritdoc />
    public event Action<ClipboardContent>? Changed;

    /// <summary>
    /// What the pasteboard holds right now – what a <em>paste</em> at the host
    /// would insert.
    /// </summary>
    public ClipboardContent Content
    {
        get
        {
            using (this._gate.EnterScope())
            {
                return this._content;
            }
        }
    }

    /// <summary>
    /// Exactly what the streaming engine wrote with <see cref="Put"/>,
    /// oldest first – asserting what travelled to the client.
    /// </summary>
    public ClipboardContent[] PutSoFar
    {
        get
        {
            using (this._gate.EnterScope())
            {
                // The log is copied while the lock is held, so the caller gets a snapshot that
                // later Puts do not change.
                return [.. this._put];
            }
        }
    }

    /// <summary>
    /// How many times the streaming engine asked about the pasteboard –
    /// including the change-detection's read of its own <see cref="Put"/>.
    /// </summary>
    public int Refreshes { get; private set; }

    /// <summary>
    /// As if the user had copied <paramref name="content"/> on the host: the
    /// user's new copy makes the host the current owner again, so the next
    /// <see cref="Refresh"/> reports it.
    /// </summary>
    /// <param name="content">What the user copied.</param>
    public void Copy(ClipboardContent content)
    {
        // A null argument throws before the lock is taken, so no state changes and no notification
        // is queued.
        ArgumentNullException.ThrowIfNull(content);
        using (this._gate.EnterScope())
        {
            this._content = content;
            // Clearing the flag makes every later Refresh announce the content again, until the
            // next Put.
            this._ownedByPut = false;
            // Raise is queued while the lock is still held, so the order of notifications matches
            // the order of state changes. The handler receives this content even if a Put has
            // replaced it before the handler runs.
            Raise(content);
        }
    }

    /// <inheritdoc />
    public void Put(ClipboardContent content)
    {
        ArgumentNullException.ThrowIfNull(content);
        using (this._gate.EnterScope())
        {
            // Put queues no notification; Changed fires only for Copy and for a Refresh that is
            // not suppressed.
            this._content = content;
            this._ownedByPut = true;
            // Every Put is logged, including duplicates, so PutSoFar can show the same content
            // twice.
            this._put.Add(content);
        }
    }

    /// <inheritdoc />
    public void Refresh()
    {
        using (this._gate.EnterScope())
        {
            // The count goes up before the suppression check, so suppressed reads are counted too.
            this.Refreshes++;

            if (this._ownedByPut)
            {
                // The change-detection reading back what the streaming engine
                // itself wrote – a self-copy, never the user's new copy.
                return;
            }

            // Each Refresh after a Copy announces again. For example, one Copy followed by two
            // Refreshes delivers three notifications with the same content.
            ClipboardContent content = this._content;
            Raise(content);
        }
    }

    /// <inheritdoc />
    public void Dispose() { }

    /// <summary>
    /// Schedules <paramref name="content"/> to be reported as a change
    /// notification, dispatching each one asynchronously and in call
    /// order. <see cref="Changed"/> is invoked from the <see cref="Task.ContinueWith(Action{Task})"/>
    /// callback, preserving the notifications' order.
    /// </summary>
    /// <param name="content">What changed.</param>
    private void Raise(ClipboardContent content)
    {
        // Each continuation waits for the one before it, so handlers never overlap.
        // TaskScheduler.Default puts them on the thread pool rather than on any ambient scheduler.
        // TaskContinuationOptions.None runs a continuation whatever happened to the one before, so
        // a throwing handler does not stop later notifications. Changed is read when the
        // continuation runs, so a subscriber added after Raise still receives the notification.
        this._raised = this._raised.ContinueWith(
            _ => this.Changed?.Invoke(content),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }
}
