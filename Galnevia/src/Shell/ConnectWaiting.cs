/*
 * Holds what the connecting progress shows and the lag reports gathered while a stream runs.
 * WaitingState is one snapshot handed to an IWaiting, and NoWaiting is an IWaiting that ignores
 * every call. WaitingTexts builds each line through the localization helper. StreamLag is fed by
 * Add from a worker thread: it keeps the newest reports behind a lock, counts all of them, then
 * raises Line for the consumer.
 */
using System;

using System.Net.Sockets;


using Galnevia.Client.Core;

using Galnevia.Client.Sessions;

using Galnevia.Client.UI;

namespace Galnevia.Client.Shell;

/// <summary>One state of the connecting progress: the stage it is in and what it says.</summary>
/// <param name="Stage">The stage, which decides the icon.</param>
/// <param name="Text">One short line: "Connecting to ...".</param>
/// <param name="Detail">Second line: elapsed time, the countdown, or the remote hint.</param>
/// <param name="Left">Seconds left until the deciding step, or unknown.</param>
internal sealed record WaitingState(
    WaitingStage Stage,
    string Text,
    string Detail = "",
    int? Left = null);

/// <summary>The waiting copy that shows nothing, for places without a copy of their own.</summary>
internal sealed class NoWaiting : IWaiting
{
    /// <summary>A shared copy, for the places that have no copy of their own.</summary>
    public static NoWaiting Instance { get; } = new();

    /// <inheritdoc />
    public void Show(WaitingState state) { }

    /// <inheritdoc />
    public void Hide() { }
}

/// <summary>
/// Every member is expression-bodied, so each access calls Tr again instead of keeping one string.
/// Tr.T takes fixed text, and Tr.F fills {0} with the value given.
/// </summary>
internal static class WaitingTexts
{
    /// <summary>The one line shown while the copies of the open PCs are made ready.</summary>
    public static string GettingDevicesReady => 
        Client.Localization.Tr.T("Getting the devices of this PC ready...");

    /// <summary>
    /// The one line shown the minute the program is under way and from then on, unchanged:
    /// the PC is allowed its time to get its screen ready, and not told about
    /// when a new attempt starts against it.
    /// </summary>
    public static string GettingReady => 
        Client.Localization.Tr.T("The remote PC is getting its screen ready, this can take a few seconds.");

    /// <summary>The one line shown after it was asked to stop connecting.</summary>
    public static string Cancelled => 
        Client.Localization.Tr.T("Connecting was cancelled.");

    /// <summary>
    /// The line said while nothing can be said about this PC yet - the PC is
    /// being made ready, or the copies of the open PCs have not been made ready.
    /// </summary>
    public static string WaitingFor(string deviceName) => 
        Client.Localization.Tr.F("Waiting for {0}...", deviceName);

    /// <summary>
    /// The line said while the program is under way connecting to the PC.
    /// </summary>
    public static string Connecting(string deviceName) => 
        Client.Localization.Tr.F("Connecting to {0}...", deviceName);

    /// <summary>
    /// The line said while the program is asking the person at the remote PC
    /// whether it may be taken over - a PC that somebody is working at.
    /// The remote PC asks its person, and allows the connection or refuses it.
    /// </summary>
    public static string Asking(string deviceName) => 
        Client.Localization.Tr.F("Waiting for {0} to allow the connection...", deviceName);

    /// <summary>
    /// The line said while this PC is already carrying another connection and is
    /// asking the person at it whether that one may be given up - a different
    /// PC to <see cref="Asking"/>: not the person who just connected, the
    /// one already at this PC.
    /// </summary>
    public static string WaitingForFree(string deviceName) => 
        Client.Localization.Tr.F("Waiting for {0} to be free...", deviceName);

    /// <summary>
    /// The line said while the operating system is moving between
    /// sessions on the PC - somebody signing in, somebody signing out, and
    /// somebody else switching from their own session into their
    /// own session.
    /// </summary>
    public static string SigningIn(string deviceName) =>
        Client.Localization.Tr.F("Signing in to Windows on {0}...", deviceName);

    /// <summary>
    /// The login in full - <c>DOMAIN\user</c> rather than the user alone - because there
    /// are people with the same name in different places.
    /// </summary>
    public static string Login(string user) => Client.Localization.Tr.F("Login: {0}", user);

    /// <summary>
    /// The line said while the countdown runs - how much is left
    /// matters more than the name of the thing being asked about.
    /// </summary>
    /// <param name="waitingForPc">
    /// True when the PC itself is being waited for to be free, false when the person at
    /// it is asked to allow the connection.
    /// </param>
    /// <param name="left">Seconds left, not below zero.</param>
    public static string Countdown(bool waitingForPc, int left)
    {
        // Zero left means the countdown has run out: the PC goes to the new
        // connection when it was waited for, and the person asked has not answered
        // otherwise.

        if (left <= 0)
        {
            // Zero or any negative number lands here, so a countdown with a number below one is
            // never shown.
            return waitingForPc
                ? Client.Localization.Tr.T("The PC goes to you in a moment.")
                : Client.Localization.Tr.T("The person at the remote PC did not answer yet.");
        }

        // For example, waitingForPc true with left 12 gives the line ending "yours in 12 s.", and
        // false gives the one ending "12 s left.".
        return waitingForPc
            ? Client.Localization.Tr.F("Somebody is connected to it now and is asked to give it up. Without an answer it is yours in {0} s.", left)
            : Client.Localization.Tr.F("The person at the remote PC is asked to allow it: {0} s left.", left);
    }
}

/// <summary>
/// Counts the stream's lag reports and keeps the latest few for the /diag dump.
/// Thread-safe: a report comes from a worker thread, while a dump is taken
/// from any other. Writing and the log is the consumer's job, which hands
/// <see cref="Line"/> the text of every new report.
/// </summary>
internal sealed class StreamLag
{
    /// <summary>How many of the latest lines are kept for the /diag dump.</summary>
    public const int Kept = 8;

    /// <summary>
    /// Guards only the queue. The count is kept with interlocked operations outside it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Never longer than Kept once Add returns, with the newest report at its tail.
    /// </summary>
    private readonly Queue<string> _last = new();
    /// <summary>
    /// Read through Volatile.Read in Count, so a reader on another thread sees the latest
    /// increment.
    /// </summary>
    private int _count;

    /// <summary>Fires once for every new report.</summary>
    public event Action<string>? Line;

    /// <summary>How many reports were seen in all, for the stop window.</summary>
    public int Count => Volatile.Read(ref _count);

    /// <summary>
    /// The most recent report, for the session's diagnostics. 
    /// </summary>
    public string? Last
    {
        get
        {
            // Taken because Add may be changing the queue on a worker thread at the same moment.
            lock (_gate)
            {
                // The tail of the queue is the newest report, and an empty queue gives null rather
                // than throwing.
                return _last.Count == 0 ? null : _last.Last();
            }
        }
    }

    /// <summary>The latest <see cref="Kept"/> reports, oldest first.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (_gate)
            {
                // Copies the queue under the lock, so the caller gets a list that later calls to
                // Add do not change.
                return [.. _last];
            }
        }
    }

    /// <summary>Notes one report.</summary>
    public void Add(string line)
    {
        lock (_gate)
        {
            _last.Enqueue(line);
            // With Kept at 8, the ninth report drops the first, leaving reports two to nine.
            while (_last.Count > Kept)
            {
                _last.Dequeue();
            }
        }

        // The total keeps growing past Kept. It is raised after the lock is released, so Count can
        // briefly trail Lines.
        Interlocked.Increment(ref _count);
        // Handlers run on the thread that called Add, after the lock is released, so a handler may
        // read Lines or Last without blocking on it.
        Line?.Invoke(line);
    }
}
