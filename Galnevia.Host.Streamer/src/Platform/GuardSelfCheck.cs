/*
 * Records and counts the self-check failures, recognised from the text of warning notices, and
 * reports how long the current row of failures has lasted. Note and FailingSeconds share one lock
 * and need the same millisecond clock.
 */
namespace Galnevia.Host.Streamer.Platform;

/// <summary>
/// Tells the streamer whether the Input Guard's self-check is currently failing, judged from the
/// guard's warning notices: a row of failures stays open while each one follows the last within
/// <see cref="RowEndsAfterMilliseconds"/>.
/// </summary>
internal sealed class GuardSelfCheck {
  /// <summary>How long one failure keeps the row open.</summary>
  private const long RowEndsAfterMilliseconds = 5000;

  private readonly object _gate = new();
  private long _rowStart;
  private long _last;
  private int _failures;

  /// <summary>The self-check failures noted since start.</summary>
  public int Failures { get { lock (_gate) return _failures; } }

  public void Note(string notice, long now) {
    if (notice.Contains("did not show the self-check", StringComparison.Ordinal)) Failed(now);
  }

  private void Failed(long now) {
    lock (_gate) {
      // A _last of 0 means no failure yet. For example, failures at 10000 and 12000 form one row,
      // because 2000 ≤ 5000. A failure at 18000 starts a new row, because 6000 > 5000.
      if (_last == 0 || now - _last > RowEndsAfterMilliseconds) _rowStart = now;
      _last = now;
      _failures++;
    }
  }

  /// <summary>
  /// Null once no failure has been noted for <see cref="RowEndsAfterMilliseconds"/>.
  /// </summary>
  public double? FailingSeconds(long now) {
    // With _rowStart 10000 and _last 12000, a now of 14500 gives 4.5 seconds. A now of 17001 gives
    // null, because 5001 > 5000.
    lock (_gate) return _last != 0 && now - _last <= RowEndsAfterMilliseconds ? (now - _rowStart) / 1000.0 : null;
  }
}
