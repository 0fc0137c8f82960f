/*
 * Notes where the desktop icons stand before a display switch, then lays them out on the session's
 * monitors and later puts them back. After a switch, the placing or returning work waits, reads
 * the shell until enough noted icons show, plans moves, applies them and checks again a few times.
 * Once placing ends, a background watch keeps bringing back icons that stand out of reach, with a
 * cap on how often per icon. State shared across threads sits under _gate. The expected order is
 * RememberBeforeSwitch, PlaceAfterSwitch, RememberBeforeReturn, ReturnAfterSwitch.
 */
using Galnevia.Host.Platform.Displays;
using Microsoft.Extensions.Logging;
using static System.Math;

namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Notes the desktop icons before a switch of the displays, places them on the monitors
/// of the session, and puts them back afterwards.
/// </summary>
internal sealed class IconShepherd(IDesktopIcons desktop, ILogger logger, TimeSpan? settle = null, TimeSpan? keepEvery = null, TimeSpan[]? looksAgain = null)
{
	/// <summary>
	/// How long to wait after a switch before the shell is read.
	/// </summary>
	public static readonly TimeSpan DefaultSettle = TimeSpan.FromMilliseconds(500);

	private readonly IDesktopIcons _desktop = desktop ?? throw new ArgumentNullException(nameof(desktop));
	private readonly ILogger _logger = logger ?? throw new ArgumentNullException(nameof(logger));

	private readonly TimeSpan _settle = settle ?? DefaultSettle;

	/// <summary>
	/// Set to Timeout.InfiniteTimeSpan to turn the watch off; StartKeeping then returns at once.
	/// </summary>
	private readonly TimeSpan _keepEvery = keepEvery ?? DefaultKeepEvery;
	/// <summary>
	/// Offsets measured from when LookAgain begins, not gaps between looks. With the defaults 1 s
	/// and 2 s, it waits 1 s, looks, waits 1 s more and looks again.
	/// </summary>
	private readonly TimeSpan[] _looksAgain = looksAgain ?? DefaultLooksAgain;

	/// <summary>
	/// How many times BringBack has moved each icon, checked against BringsPerIcon. It is reset
	/// only by RememberBeforeSwitch.
	/// </summary>
	private readonly Dictionary<IconKey, int> _brought = new();
	/// <summary>
	/// The place each icon was given in the session. PlaceAfterSwitch fills it and BringBack both
	/// prefers and updates it.
	/// </summary>
	private readonly Dictionary<IconKey, PixelPoint> _given = new();
	/// <summary>
	/// The last pending task, including the start of the watch after placing, which StopPending waits on.
	/// </summary>
	private Task _pending = Task.CompletedTask;

	private readonly object _gate = new();
	/// <summary>
	/// Set by RememberBeforeSwitch and cleared by StopKeeping. A placing that ends after the return
	/// has begun therefore cannot restart the watch through its continuation.
	/// </summary>
	private bool _mayKeep;
	private CancellationTokenSource? _keeping;
	private Task _kept = Task.CompletedTask;
	/// <summary>
	/// The monitors seen when the icons were noted. ReturnAfterSwitch compares them with the
	/// current ones to decide whether noted places still fit.
	/// </summary>
	private IReadOnlyList<DesktopMonitor>? _physical;
	/// <summary>
	/// Cleared only when ReturnAfterSwitch gets a view. While it is set, a new RememberBeforeSwitch
	/// keeps these notes instead of noting the session's icons.
	/// </summary>
	private Dictionary<IconKey, DesktopIcon>? _before;
	/// <summary>
	/// Null once StopPending has taken it, so a second StopPending cancels nothing.
	/// </summary>
	private CancellationTokenSource? _pendingStop;
	private PixelRect? _avoid;

	/// <summary>
	/// How often the watch looks for icons out of reach.
	/// </summary>
	public static readonly TimeSpan DefaultKeepEvery = TimeSpan.FromSeconds(1);

	/// <summary>
	/// When, after placing or putting back, the icons are looked at again.
	/// </summary>
	internal static readonly TimeSpan[] DefaultLooksAgain = [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2)];

	/// <summary>
	/// Upper bound on waiting for the watch or pending work to end. After that, the caller goes on
	/// anyway.
	/// </summary>
	private static readonly TimeSpan PendingWait = TimeSpan.FromSeconds(8);
	private static readonly TimeSpan SettleTry = TimeSpan.FromMilliseconds(500);
	/// <summary>
	/// Seven reads with a pause of SettleTry before every read but the first.
	/// </summary>
	private const int SettleTries = 7;

	/// <summary>
	/// How many times the watch brings back one icon, no more.
	/// </summary>
	internal const int BringsPerIcon = 10;

	/// <summary>
	/// The area whose monitors icons are not put on, if any.
	/// </summary>
	public PixelRect? Avoid
	{
		get { lock (_gate) return _avoid; }
		set { lock (_gate) _avoid = value; }
	}

	/// <summary>
	/// Notes the icons on the desktop now, before the viewer's switch changes them.
	/// They are put back there when the session ends.
	/// </summary>
	public void RememberBeforeSwitch()
	{
		// Both are stopped first so that neither the watch nor an earlier placing moves icons
		// while the bring counts are reset and the icons are noted.
		StopKeeping();
		StopPending();
		lock (_gate)
		{
			_brought.Clear();
			_given.Clear();
			// Allows the watch that PlaceAfterSwitch starts later.
			_mayKeep = true;
			if (_before is not null)
			{
				_logger.LogInformation(
					"Icons: {Count} noted before the session are kept; nothing is noted anew",
					_before.Count);
				return;
			}
		}

		// The caller blocks until the work has run. Failures, including duplicate keys in
		// ToDictionary, are logged by Run and not thrown, and then nothing is noted.
		Run("noting the icons", () =>
		{
			var monitors = _desktop.Monitors();
			var view = _desktop.Read();
			// With nothing noted, PlaceAfterSwitch and ReturnAfterSwitch both return without
			// moving anything.
			if (view is null)
			{
				_logger.LogInformation("Icons: the desktop shows none before the switch (nobody signed in, or Explorer does not answer)");
				return;
			}

			lock (_gate)
			{
				_physical = monitors;
				_before = view.Icons.ToDictionary(icon => icon.Key);
			}

			_logger.LogInformation(
				"Icons: {Count} on {Monitors} monitor(s) before the switch, {OnEach}, spacing {X}x{Y}",
				view.Icons.Count, monitors.Count, CountOn(view.Icons, view, monitors), view.SpacingX, view.SpacingY);
		}).GetAwaiter().GetResult();
	}

	/// <summary>
	/// Puts the icons into their places in the session, and starts the watch afterwards.
	/// </summary>
	public Task PlaceAfterSwitch() =>
		KeepPending(StartPending("placing the icons", stop =>
		{
			// Switching away takes a moment yet,
			// and Explorer has to be reached on the switched desktop afterwards.
			Wait(_settle, stop);

			IReadOnlyList<DesktopMonitor>? physical;
			Dictionary<IconKey, DesktopIcon>? before;
			// Taken under the lock as a snapshot, so the rest of the work runs without holding
			// _gate.
			lock (_gate) { physical = _physical; before = _before; }
			if (before is null || ReadSettled(before, stop) is not { } view) return;

			var monitors = _desktop.Monitors();
			// Only these monitors receive icons. The noted monitors are passed separately as where
			// the icons came from.
			var reachable = Destinations(monitors);
			var noted = before.Values.ToList();

			// Icons that were not noted and stand in reach keep their places,
			// so the plan leaves those free.
			var places = view.Icons.Where(icon => !before.ContainsKey(icon.Key) && IconPlan.Reachable(icon.At, view.SpacingX, view.SpacingY, reachable))
				.Select(icon => icon.At).ToList();
			// Every noted icon starts at its noted place, and planned moves override that.
			var given = noted.ToDictionary(icon => icon.Key, icon => icon.At);
			var why = new Dictionary<IconKey, string>();
			foreach (var move in IconPlan.Across(noted, physical ?? monitors, reachable, view.SpacingX, view.SpacingY, places))
			{
				given[move.Icon.Key] = move.To;
				why[move.Icon.Key] = move.Why;
			}

			// Only icons the shell shows now and that stand away from their target become moves.
			// Noted icons not shown yet are counted as missing but are still recorded in _given.
			var moves = view.Icons
				.Where(icon => given.TryGetValue(icon.Key, out var at) && at != icon.At)
				.Select(icon => new IconMove(icon, given[icon.Key], why.GetValueOrDefault(icon.Key, "the same place")))
				.ToList();

			var taken = ApplyAll(moves);
			_logger.LogInformation(
				"Icons: {Moved} of {Count} placed on {Monitors} monitor(s) of the session ({Layout}), {Taken} taken, {Missing} not shown yet",
				moves.Count, noted.Count, reachable.Count, Describe(reachable), taken,
				noted.Count(icon => !view.Icons.Any(shown => shown.Key == icon.Key)));

			// Recorded so that BringBack can send a stranded icon back to its session place.
			lock (_gate)
				foreach (var (key, at) in given) _given[key] = at;

			// Runs inside the pending work, so StopPending also cuts the looks short.
			LookAgain(given, "placed", stop);
		}).ContinueWith(_ => StartKeeping(), TaskScheduler.Default));

	/// <summary>
	/// Stops the watch and any pending work before the switch back.
	/// </summary>
	public void RememberBeforeReturn()
	{
		// StopKeeping also clears _mayKeep, so no watch runs until the next RememberBeforeSwitch.
		StopKeeping();
		StopPending();
	}

	/// <summary>
	/// Puts the icons back where they were before the session showed its own,
	/// and then looks again a few times for ones that stand elsewhere.
	/// </summary>
	public Task ReturnAfterSwitch() =>
		StartPending("returning the icons", stop =>
		{
			// Returning to the native desktop takes a moment yet.
			Wait(_settle, stop);

			IReadOnlyList<DesktopMonitor>? physical;
			Dictionary<IconKey, DesktopIcon>? before;
			lock (_gate) { physical = _physical; before = _before; }
			if (before is null || ReadSettled(before, stop) is not { } view) return;

			var monitors = _desktop.Monitors();
			var noted = before.Values.ToList();
			// The monitors are the same only with equal counts and pairwise SameAs in order. With
			// no noted monitors the icons are always laid out anew.
			var sameMonitors = physical is not null && physical.Count == monitors.Count
				&& physical.Zip(monitors).All(pair => pair.First.SameAs(pair.Second));

			// When the monitors differ from the noted ones,
			// the noted icons are laid out anew on the ones there now.
			var given = noted.ToDictionary(icon => icon.Key, icon => icon.At);
			if (!sameMonitors)
				foreach (var move in IconPlan.Across(noted, physical ?? monitors, monitors, view.SpacingX, view.SpacingY))
					given[move.Icon.Key] = move.To;

			var moves = view.Icons
				.Where(icon => given.TryGetValue(icon.Key, out var at) && at != icon.At)
				.Select(icon => new IconMove(icon, given[icon.Key], sameMonitors ? "back where it stood" : "the monitors changed"))
				.ToList();

			// Icons that were not noted are moved too when they stand in a slot a noted icon
			// goes back to, or out of reach; the rest keep their places.
			var places = given.Values.Select(at => Place(at, view)).ToHashSet();
			// Icons that were not noted, which are the ones made during the session.
			var borrowed = view.Icons.Where(icon => !given.ContainsKey(icon.Key)).ToList();
			var stranded = borrowed.Where(icon => places.Contains(Place(icon.At, view))
				|| !IconPlan.Reachable(icon.At, view.SpacingX, view.SpacingY, monitors)).ToList();
			// Both the noted targets and the session icons that stay are passed as taken places,
			// so stranded icons are laid out around them.
			var sorting = given.Values.Concat(borrowed.Except(stranded).Select(icon => icon.At)).ToList();

			// Counted before the session icons are appended, so the log derives their number as
			// the total minus this.
			var restored = moves.Count;
			moves.AddRange(IconPlan.Across(stranded, monitors, monitors, view.SpacingX, view.SpacingY, sorting));

			var taken = ApplyAll(moves);
			// Cleared so the next RememberBeforeSwitch notes afresh. _given and _brought stay
			// until then.
			lock (_gate) { _physical = null; _before = null; }
			_logger.LogInformation(
				"Icons: {Restored} of {Count} put back on {Monitors} monitor(s) ({Layout}), {Made} made during the session moved, {Taken} taken",
				restored, noted.Count, monitors.Count, Describe(monitors), moves.Count - restored, taken);

			LookAgain(given, "put back", stop);
		});

	/// <summary>
	/// Reads the shell until it shows at least half of the noted icons, or the tries run out.
	/// Right after a switch Explorer may not yet show the icons of the desktop it was switched to.
	/// The noted icons count, icons the viewer made in between do not.
	/// </summary>
	private DesktopIconView? ReadSettled(Dictionary<IconKey, DesktopIcon> before, CancellationToken stop)
	{
		DesktopIconView? view = null;
		for (var tries = 0; tries < SettleTries; tries++)
		{
			if (tries > 0) Wait(SettleTry, stop);
			view = _desktop.Read();
			// At least half must show. With 9 noted, 5 shown passes (10 >= 9) and 4 fails (8 < 9).
			// With none noted, any readable view passes at once.
			if (view is not null && view.Icons.Count(icon => before.ContainsKey(icon.Key)) * 2 >= before.Count)
				return view;
		}

		_logger.LogInformation(
			"Icons: Explorer shows {Count} of the {Noted} noted icons after {Seconds} s; going on with those",
			view?.Icons.Count(icon => before.ContainsKey(icon.Key)) ?? 0, before.Count, SettleTries * SettleTry.TotalSeconds);
		// It may be null or show fewer than half. Callers return on null and otherwise go on with
		// what is shown.
		return view;
	}

	/// <summary>
	/// The monitors the icons may be put on: all of them,
	/// unless an area to avoid is set, then the ones that do not overlap it,
	/// or all of them again if none is left.
	/// </summary>
	internal IReadOnlyList<DesktopMonitor> Destinations(IReadOnlyList<DesktopMonitor> monitors)
	{
		// Read once through the property, so the value cannot change between the check and the
		// filter.
		if (Avoid is not { } avoid) return monitors;
		// Only monitors sharing no area with the avoided area are kept.
		var allowed = monitors.Where(m => m.Bounds.Overlap(avoid) == 0).ToList();
		return allowed.Count > 0 ? allowed : monitors;
	}

	/// <summary>
	/// Brings back the icons that stand out of reach, at most <see cref="BringsPerIcon"/> times each.
	/// Returns how many the shell took.
	/// </summary>
	internal int BringBack()
	{
		var view = _desktop.Read();
		if (view is null) return 0;
		var monitors = _desktop.Monitors();
		var reachable = Destinations(monitors);

		// What is on none of the monitors icons may be put on is out of reach.
		var stranded = view.Icons
			.Where(icon => icon.Key.Name.Length > 0 && !IconPlan.Reachable(icon.At, view.SpacingX, view.SpacingY, reachable))
			.ToList();
		if (stranded.Count == 0) return 0;

		var standing = view.Icons.Except(stranded).Select(icon => icon.At).ToList();
		var moves = new List<IconMove>();
		lock (_gate)
		{
			// The places of the icons in reach are taken; an icon goes back to its place
			// in the session when that is free, the others are laid out around them.
			var occupied = standing.ToHashSet();
			// occupied.Add fails for a slot already taken, so when two stranded icons share a
			// given place, only the first returns there. The second is laid out with the others.
			var returned = stranded.Where(icon => _given.TryGetValue(icon.Key, out var at)
				&& IconPlan.Reachable(at, view.SpacingX, view.SpacingY, reachable)
				&& occupied.Add(at)).ToList();
			var current = stranded.Except(returned).ToList();

			// occupied now also holds the slots just claimed by returned icons.
			var gave = IconPlan.Across(current, monitors, reachable, view.SpacingX, view.SpacingY,
				staying: occupied.ToArray());

			foreach (var move in returned.Select(icon => new IconMove(icon, _given[icon.Key], "its place in the session"))
				.Concat(gave))
			{
				var count = _brought.GetValueOrDefault(move.Icon.Key);
				// After BringsPerIcon moves the icon is left where it stands. The tenth move is
				// logged as the last time.
				if (count >= BringsPerIcon) continue;
				_brought[move.Icon.Key] = count + 1;
				// The new place becomes the icon's session place, so later rounds and returns aim
				// there.
				_given[move.Icon.Key] = move.To;
				moves.Add(move with { Why = "out of reach, " + move.Why + (count + 1 == BringsPerIcon ? ", the last time" : "") });
			}
		}

		if (moves.Count == 0) return 0;
		var taken = ApplyAll(moves);
		_logger.LogInformation("Icons: {Count} out of reach brought back onto {Layout}, {Taken} taken",
			moves.Count, Describe(reachable), taken);
		return taken;
	}

	/// <summary>
	/// Looks at the places the icons were put in a few times after the switch,
	/// and puts an icon standing in another place then back again.
	/// </summary>
	private void LookAgain(Dictionary<IconKey, PixelPoint> given, string what, CancellationToken stop)
	{
		var done = TimeSpan.Zero;
		foreach (var when in _looksAgain)
		{
			// A non-increasing entry gives a zero or negative time. Wait then skips the pause but
			// still checks for cancellation.
			Wait(when - done, stop);
			done = when;

			// When the shell cannot be read, the remaining looks are skipped.
			if (_desktop.Read() is not { } view) return;

			var moves = view.Icons
				.Where(icon => given.TryGetValue(icon.Key, out var at) && at != icon.At)
				.Select(icon => new IconMove(icon, given[icon.Key], what + ", moved since"))
				.ToList();
			if (moves.Count > 0)
			{
				var taken = ApplyAll(moves);
				_logger.LogInformation("Icons: {Count} {What} stood elsewhere {Seconds} s later, {Taken} taken",
					moves.Count, what, when.TotalSeconds, taken);
			}
		}
	}

	/// <summary>
	/// Starts the watch that looks for icons out of reach at every interval,
	/// unless it is turned off, not allowed now, or already running.
	/// </summary>
	private void StartKeeping()
	{
		if (_keepEvery == Timeout.InfiniteTimeSpan) return;
		lock (_gate)
		{
			// Only one watch at a time. StopKeeping clears _keeping so a later start can make a
			// new one.
			if (!_mayKeep || _keeping is not null) return;
			var stop = new CancellationTokenSource();
			_keeping = stop;
			// Task.Run keeps the loop off the caller's thread.
			_kept = Task.Run(() => KeepAsync(stop.Token));
		}
	}

	/// <summary>
	/// Stops the watch before a switch takes a new set of icons.
	/// </summary>
	private void StopKeeping()
	{
		CancellationTokenSource? stop;
		Task kept;
		lock (_gate)
		{
			_mayKeep = false;
			stop = _keeping;
			kept = _kept;
			_keeping = null;
		}
		// When no watch runs, nothing is cancelled or waited for. _mayKeep is still cleared.
		if (stop is null) return;
		stop.Cancel();
		// The source is disposed only when the loop has ended. A loop still running may yet use
		// its token.
		if (kept.Wait(PendingWait)) stop.Dispose();
		else _logger.LogWarning("Icons: the watch has not stopped in {Seconds} s; going on without it",
			PendingWait.TotalSeconds);
	}

	private async Task KeepAsync(CancellationToken stop)
	{
		var failing = false;
		while (!stop.IsCancellationRequested)
		{
			try
			{
				// The delay comes first, so the first check happens one interval after the watch
				// starts.
				await Task.Delay(_keepEvery, stop).ConfigureAwait(false);
				await _desktop.OnDesktop(() => BringBack()).ConfigureAwait(false);
				failing = false;
			}
			catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
			catch (Exception ex)
			{
				// Logged once until a round succeeds again.
				if (!failing) _logger.LogWarning(ex, "Icons: the watch over the icons failed");
				// The flag makes repeated failures log only once, and a successful round clears
				// it.
				failing = true;
			}
		}
	}

	/// <summary>
	/// Runs work on the desktop so that <see cref="StopPending"/> can stop it.
	/// </summary>
	private Task StartPending(string what, Action<CancellationToken> work)
	{
		var stop = new CancellationTokenSource();
		var task = Run(what, () =>
		{
			// Cancellation thrown by Wait on this token becomes a log line and not a failure.
			try { work(stop.Token); }
			catch (OperationCanceledException) when (stop.IsCancellationRequested)
			{
				_logger.LogInformation("Icons: {What} stopped by the next switch", what);
			}
		});
		// Earlier work is not stopped here. Only the task that StopPending will see is replaced,
		// so callers stop pending work first.
		lock (_gate) { _pending = task; _pendingStop = stop; }
		return task;
	}

	/// <summary>
	/// Makes the given task the one StopPending waits on, and returns it.
	/// </summary>
	private Task KeepPending(Task task)
	{
		lock (_gate) _pending = task;
		return task;
	}

	/// <summary>
	/// Stops the work the previous switch started, and waits for it to end,
	/// at most <see cref="PendingWait"/>.
	/// </summary>
	private void StopPending()
	{
		Task pending;
		CancellationTokenSource? stop;
		lock (_gate)
		{
			pending = _pending;
			stop = _pendingStop;
			// _pending is kept, and waiting again on a finished task returns at once.
			_pendingStop = null;
		}
		stop?.Cancel();
		if (pending.Wait(PendingWait)) stop?.Dispose();
		else _logger.LogWarning(
			"Icons: the placing before has not finished in {Seconds} s; going on without it",
			PendingWait.TotalSeconds);
	}

	/// <summary>
	/// Logs each move and hands them all to the shell at once; returns how many it took.
	/// </summary>
	private int ApplyAll(IReadOnlyList<IconMove> moves)
	{
		if (moves.Count == 0) return 0;
		foreach (var move in moves)
			_logger.LogDebug("Icon {Icon}: {From} -> {To} ({Why})", move.Icon.Key, move.Icon.At, move.To, move.Why);
		// The shell may take fewer moves than it was given, and the count it reports is returned.
		return _desktop.Apply(moves);
	}

	private async Task Run(string what, Action work)
	{
		// Exceptions are logged and swallowed, so the returned task never faults.
		try { await _desktop.OnDesktop(work).ConfigureAwait(false); }
		catch (Exception ex) { _logger.LogWarning(ex, "Icons: {What} failed", what); }
	}

	/// <summary>
	/// Waits for the given time unless stopped first, then throws if stopped.
	/// </summary>
	private static void Wait(TimeSpan time, CancellationToken stop)
	{
		// WaitOne returns early when cancelled. The throw after it then ends the work with
		// OperationCanceledException.
		if (time > TimeSpan.Zero) stop.WaitHandle.WaitOne(time);
		stop.ThrowIfCancellationRequested();
	}

	/// <summary>
	/// The grid slot an icon stands in, rounded to the nearest.
	/// </summary>
	private static (int, int) Place(PixelPoint at, DesktopIconView view) =>
		((int)Floor((at.X + view.SpacingX / 2.0) / view.SpacingX),
			(int)Floor((at.Y + view.SpacingY / 2.0) / view.SpacingY));

	/// <summary>
	/// Builds a log text of how many icons stand on each monitor, judged by IconPlan.Reachable with
	/// that monitor alone.
	/// </summary>
	private static string CountOn(IReadOnlyList<DesktopIcon> icons, DesktopIconView view,
		IReadOnlyList<DesktopMonitor> monitors) =>
		string.Join(", ", monitors.Select(m =>
			$"{icons.Count(icon => IconPlan.Reachable(icon.At, view.SpacingX, view.SpacingY, [m]))} on {m.Name}"));

	private static string Describe(IReadOnlyList<DesktopMonitor> monitors) =>
		string.Join(", ", monitors.Select(m => m.ToString()));
}
