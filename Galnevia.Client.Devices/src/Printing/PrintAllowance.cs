/*
 * Holds a page reservation taken from a PrintBudget under the key _at, and returns it to that
 * budget at most once. The budget, key and page count are fixed at construction, and the _returned
 * flag is the only state that changes.
 */
namespace Galnevia.Client.Devices.Printing;

/// <summary>One reservation of pages from a client's session budget.</summary>
/// <remarks>
/// Held by the desktop for the length of the conversation a reservation belongs
/// to, and given back when that conversation ends, so a completed print leaves the
/// budget exactly where it was. Give-back is idempotent and touches a single
/// session's entry, so a reply that lost the race to a close cannot move the
/// budgets of the clients that kept printing.
/// </remarks>
public sealed class PrintAllowance
{
    private readonly PrintBudget _budget;
    private readonly long _at;
    private int _returned;

    internal PrintAllowance(PrintBudget budget, long at, int pages)
    {
        _budget = budget;
        _at = at;
        Pages = pages;
    }

    /// <summary>Pages reserved by this allowance.</summary>
    public int Pages { get; }

    /// <summary>Returns the pages to the session, once.</summary>
    public void GiveBack()
    {
        // Exchange sets the flag and returns its old value in one atomic step, so only the first
        // caller sees 0 and reaches the budget, and later or concurrent calls do nothing.
        if (Interlocked.Exchange(ref _returned, 1) == 0)
        {
            _budget.GiveBack(_at, Pages);
        }
    }
}
