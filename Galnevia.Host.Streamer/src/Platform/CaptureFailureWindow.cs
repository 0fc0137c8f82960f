/*
 * Decides whether a failing capturer gets another attempt, measured from its first failure on the
 * clock passed in.
 */
using System;

namespace Galnevia.Host.Streamer.Platform
{
    /// <summary>
    /// A window in which a capturer that failed is given time to fail
    /// again before it is given up.
    /// </summary>
    sealed class CaptureFailureWindow
    {
        private readonly TimeSpan _tolerance;
        private readonly Func<TimeSpan> _now;
        private TimeSpan? _failingSince;

        public CaptureFailureWindow(TimeSpan tolerance, Func<TimeSpan> now)
        {
            _tolerance = tolerance;
            _now = now ?? throw new ArgumentNullException("now");
        }

        /// <summary>Whether the capturer is in a failing period: failed and not yet succeeded since.</summary>
        public bool Failing => _failingSince is not null;

        /// <summary>
        /// Call after a capture attempt succeeded. Closes the window, and is true when that ended a
        /// failing period.
        /// </summary>
        public bool OnSuccess()
        {
            var wasFailing = _failingSince is not null;
            _failingSince = null;
            return wasFailing;
        }

        /// <summary>
        /// Call after a capture attempt failed, and while it is true, try
        /// once more. The window opens at the first failure.
        /// </summary>
        public bool OnFailure()
        {
            var now = _now();
            if (_failingSince is null)
            {
                _failingSince = now;
            }

            // With a 2 s tolerance and a first failure at 10 s, calls return true until 12 s,
            // where 12 - 10 is no longer below 2.
            return now - _failingSince.Value < _tolerance;
        }
    }
}
