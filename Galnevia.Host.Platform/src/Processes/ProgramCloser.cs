/*
 * AskToClose and End both read the target again by its full identity, judge it against a context
 * read at the start of the call, and then walk the target's helpers as they are listed at that
 * moment, judging each helper on its own. AskToClose gathers every identity that may be asked and
 * posts the close request in a single call. End ends each process separately and tallies what
 * happened to each one. WaitForExitAsync polls at PollInterval on the configured clock, so it can
 * follow AskToClose to see whether the request worked. Reporting goes through Log, which swallows
 * exceptions from the listener.
 */
namespace Galnevia.Host.Platform.Processes;

/// <summary>
/// Closes programs on this machine, asking first.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="AskToClose"/> is the safe question: it only asks a program to close, and the program
/// is never interrupted. <see cref="End"/> exits a program and is the only thing here that does.
/// </para>
/// <para>
/// Both judge the program before they act, from facts read just now: a decision made earlier could
/// be about an entirely different program by the time it is carried out.
/// </para>
/// </remarks>
public sealed class ProgramCloser : IProgramCloser
{
    private readonly IProcessSystem _system;
    private readonly ProgramCloserOptions _options;
    private readonly TimeProvider _time;

    /// <summary>
    /// The closer over the running machine.
    /// </summary>
    public ProgramCloser(ProgramCloserOptions? options = null)
        : this(new WindowsProcessSystem(), options)
    {
    }

    internal ProgramCloser(IProcessSystem system, ProgramCloserOptions? options = null)
    {
        _system = system ?? throw new ArgumentNullException(nameof(system));
        _options = options ?? new ProgramCloserOptions();
        _options.Validate();
        // With no provider given, waiting runs on the real system clock.
        _time = _options.TimeProvider ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public ProgramAskResult AskToClose(ProgramIdentity program)
    {
        var context = _system.GetContext();
        var target = Reread(program);
        if (target is null)
        {
            Log($"not asking {program} to close: it is gone, or the id belongs to another process");
            return new ProgramAskResult(ProgramAsk.AlreadyGone);
        }

        var targetVerdict = ProgramRules.Judge(_system, target, context);
        if (!targetVerdict.MayAskToClose)
        {
            Log($"not asking {Describe(target)} to close: {targetVerdict}");
            return new ProgramAskResult(ProgramAsk.NotAllowed, 0, targetVerdict.Refusal);
        }

        // The helpers are read from the tree as it is now, not as it was when the program was listed.
        // The target is asked first and any helper after it.
        var asked = new List<ProgramIdentity> { target.Identity };
        foreach (var helper in ProgramTree.DescendantsOf(_system, _system.List(), target))
        {
            var verdict = ProgramRules.Judge(_system, helper, context);
            if (verdict.MayAskToClose) asked.Add(helper.Identity);
            else Log($"not asking {Describe(helper)} to close: {verdict}");
        }

        // The result is the number of windows posted to, not the number of processes. Zero is
        // reported as NotAllowed even when the target itself was allowed.
        var sent = _system.PostClose(asked);
        // The count excludes the target, which is always the first entry in the list.
        Log($"asked {Describe(target)} and {asked.Count - 1} helper process(es) to close: {sent} window(s)");
        return new ProgramAskResult(sent > 0 ? ProgramAsk.Asked : ProgramAsk.NotAllowed, sent);
    }

    /// <inheritdoc />
    public async Task<bool> WaitForExitAsync(
        ProgramIdentity program, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // InfiniteTimeSpan is minus one millisecond, so it has to be recognised before the check
        // for negative values.
        var infinite = timeout == Timeout.InfiniteTimeSpan;
        if (!infinite && timeout < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), timeout, "The time to wait is not negative.");
        }

        var started = _time.GetTimestamp();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Running is checked before time is measured. A zero timeout therefore still looks
            // once and returns true for a program that has already exited.
            if (!_system.IsRunning(program)) return true;

            var delay = _options.PollInterval;
            if (!infinite)
            {
                var left = timeout - _time.GetElapsedTime(started);
                if (left <= TimeSpan.Zero) return false;
                // The last pause is shortened to fit the remaining time. With a 120 ms timeout and
                // a 50 ms interval, after 110 ms only 10 ms is left, so the loop waits 10 ms.
                delay = left < delay ? left : delay;
            }
            // Delaying through the same TimeProvider lets a fake clock move the wait forward
            // without real time passing.
            await Task.Delay(delay, _time, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public ProgramEndResult End(ProgramIdentity program)
    {
        var context = _system.GetContext();
        var target = Reread(program);
        if (target is null)
        {
            Log($"not ending {program}: it is gone, or the id belongs to another process");
            // The missing target is counted as one already gone, so the counts still add up to one
            // process.
            return new ProgramEndResult(ProgramEnd.AlreadyGone, 0, 1, 0, 0);
        }

        var targetVerdict = ProgramRules.Judge(_system, target, context);
        if (!targetVerdict.MayEnd)
        {
            Log($"not ending {Describe(target)}: {targetVerdict}");
            // When the target is refused, no helper is touched, and the refusal travels back with
            // the result.
            return new ProgramEndResult(ProgramEnd.NotAllowed, 0, 0, 0, 1, targetVerdict.Refusal);
        }

        // Read from the tree as it is at the moment of the ending: a helper that started since the
        // program was listed is part of what the viewer means to stop.
        var helpers = ProgramTree.DescendantsOf(_system, _system.List(), target);
        // Each helper gets its own verdict: one that may not be ended does not stop the rest of the
        // tree from being ended.
        var outcomes = new List<ProgramEnd> { EndProcess(target, targetVerdict) };
        foreach (var helper in helpers)
        {
            outcomes.Add(EndProcess(helper, ProgramRules.Judge(_system, helper, context)));
        }

        // The first outcome is always the target's. The counts include the target, so an ended
        // target with one helper gone and one refused gives Ended 1, AlreadyGone 1, NotAllowed 1.
        return new ProgramEndResult(
            outcomes[0],
            Ended: outcomes.Count(outcome => outcome == ProgramEnd.Ended),
            AlreadyGone: outcomes.Count(outcome => outcome == ProgramEnd.AlreadyGone),
            AccessDenied: outcomes.Count(outcome => outcome == ProgramEnd.AccessDenied),
            NotAllowed: outcomes.Count(outcome => outcome == ProgramEnd.NotAllowed));
    }

    // The program is read again before it is judged or acted on: a number alone could be a different
    // program by now, and closing or killing that one would be a mistake nobody asked for.
    private ProcessFacts? Reread(ProgramIdentity program)
    {
        var process = _system.Read(program.ProcessId);
        // A process now under this id but with another creation time is treated as gone.
        return process is not null && process.Identity == program ? process : null;
    }

    private ProgramEnd EndProcess(ProcessFacts process, ProgramVerdict verdict)
    {
        // Helpers reach this check with their own verdict, so a refused helper counts as
        // NotAllowed while the rest of the tree is still ended.
        if (!verdict.MayEnd)
        {
            Log($"leaving {Describe(process)} alone: {verdict}");
            return ProgramEnd.NotAllowed;
        }

        var outcome = _system.End(process.Identity);
        Log($"{Describe(process)}: {outcome}");
        return outcome;
    }

    private static string Describe(ProcessFacts process)
        => $"{ProgramNames.FileNameOf(process.ExecutablePath)} ({process.Identity})";

    private void Log(string line)
    {
        // A listener that throws must not change what was asked or how many were asked.
        try { _options.Log?.Invoke(line); }
        catch (Exception) { }
    }
}
