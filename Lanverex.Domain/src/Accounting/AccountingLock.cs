using Lanverex.Domain.Common;

namespace Lanverex.Domain.Accounting;

/// <summary>
/// Lock of the accounting book: a single date up to which no document may be posted, so the
/// entries already reported cannot change underneath them. Singleton row set by the owner.
/// </summary>
public class AccountingLock : Entity
{
    private AccountingLock()
    {
    }

    /// <summary>
    /// Goes through Set so all three fields are filled the same way.
    /// </summary>
    public AccountingLock(DateOnly closedThrough, Guid userId, DateTime nowUtc)
        => Set(closedThrough, userId, nowUtc);

    /// <summary>Date of the lock: no document may be posted on or before it.</summary>
    public DateOnly ClosedThrough { get; private set; }

    /// <summary>Who set it.</summary>
    public Guid UserId { get; private set; }

    /// <summary>When.</summary>
    public DateTime UpdatedUtc { get; private set; }

    /// <summary>Sets the date of the lock.</summary>
    public void Set(DateOnly closedThrough, Guid userId, DateTime nowUtc)
    {
        // Overwrites all three fields, so the row keeps only the latest date and setter. With the
        // lock on day D, documents of D-3 or D post on D+1, and one of D+2 keeps its date.
        ClosedThrough = closedThrough;
        UserId = userId;
        UpdatedUtc = nowUtc;
    }

    /// <summary>
    /// The date a document of <paramref name="date"/> may actually be posted under: a date on
    /// or before the lock moves to the day after it, a later date passes unchanged.
    /// </summary>
    public DateOnly PostingDate(DateOnly date) => date > ClosedThrough ? date : ClosedThrough.AddDays(1);
}
