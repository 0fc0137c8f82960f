/*
 * Keeps a sliding one-hour count of pages taken, as timestamped blocks in a queue. TryTake adds a
 * block only when it fits in what is left; Forget drops blocks an hour old before every read or
 * take, and GiveBack removes one block early. All of it happens under one lock.
 */
namespace Galnevia.Client.Devices.Printing;

/// <summary>A budget of pages for each hour, taken in blocks and given back when a block is not printed.</summary>
public sealed class PrintBudget
{
    public const int DefaultPagesPerHour = 2000;

    /// <summary>An hour: how long a taken block counts after it was taken.</summary>
    private static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Blocks in the order taken, oldest first, each with the timestamp read under the lock when it
    /// was taken.
    /// </summary>
    private readonly Queue<(long At, int Pages)> _taken = new();
    /// <summary>
    /// The sum of Pages over the blocks still in _taken.
    /// </summary>
    private long _inWindow;

    /// <summary>A budget of <paramref name="pagesPerHour"/> pages per hour.</summary>
    public PrintBudget(int pagesPerHour = DefaultPagesPerHour, TimeProvider? time = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pagesPerHour, 1);
        PagesPerHour = pagesPerHour;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>This PC's shared budget of pages (<see cref="DefaultPagesPerHour"/> each hour).</summary>
    public static PrintBudget Process { get; } = new();

    /// <summary>How many pages each hour gives.</summary>
    public int PagesPerHour { get; }

    /// <summary>How many pages are left now; reaches zero when no more things may be printed.</summary>
    public int PagesLeft
    {
        get
        {
            lock (_gate)
            {
                Forget(_time.GetTimestamp());
                // Forget runs first, so the count reflects blocks taken within the last hour only.
                return (int)(PagesPerHour - _inWindow);
            }
        }
    }

    /// <summary>
    /// Takes <paramref name="pages"/> pages from what is left of the hour, so nothing else can be
    /// given the same ones; or returns null when not that many are left.
    /// </summary>
    /// <param name="pages">How many pages the block has, at least one.</param>
    public PrintAllowance? TryTake(long pages)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pages, 1);
        lock (_gate)
        {
            long now = _time.GetTimestamp();
            Forget(now);
            // Example: with 2000 per hour and 1500 in the window, taking 600 returns null, while
            // taking 500 succeeds and leaves 0.
            if (pages > PagesPerHour - _inWindow)
            {
                return null;
            }
            (long At, int Pages) block = (now, (int)pages);
            // pages is at most PagesPerHour here, so the cast to int above keeps its value.
            _taken.Enqueue(block);
            _inWindow += pages;
            return new PrintAllowance(this, block.At, block.Pages);
        }
    }

    /// <summary>Gives a block back, when it never went on paper; a block that is not here any more is left alone.</summary>
    internal void GiveBack(long at, int pages)
    {
        lock (_gate)
        {
            // The queue is turned over exactly once, so the other blocks keep their order.
            int waiting = _taken.Count;
            bool removed = false;
            for (int left = 0; left < waiting; left++)
            {
                (long Taken, int Pages) block = _taken.Dequeue();
                // Only the first match is removed, so two equal blocks need two calls; a block
                // Forget already dropped is not found, and nothing is given back twice.
                if (!removed && block.Taken == at && block.Pages == pages)
                {
                    removed = true;
                    _inWindow -= pages;
                }
                else
                {
                    _taken.Enqueue(block);
                }
            }
        }
    }

    /// <summary>Gives back what is an hour old by now.</summary>
    private void Forget(long now)
    {
        // Stops at the first block younger than an hour, relying on the queue being in taking
        // order.
        while (_taken.TryPeek(out (long At, int Pages) block) && _time.GetElapsedTime(block.At, now) >= Window)
        {
            _taken.Dequeue();
            _inWindow -= block.Pages;
        }
    }
}
