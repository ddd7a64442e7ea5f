using Lanverex.Domain.Common;

namespace Lanverex.Domain.Auditing;

/// <summary>Reason an alert exists.</summary>
public enum FraudPattern
{
    /// <summary>Returns above the threshold.</summary>
    Returns = 1,

    /// <summary>Discounts above the threshold.</summary>
    Discounts = 2,

    /// <summary>Drawer opened without a sale.</summary>
    DrawerNoSale = 3,

    /// <summary>Lines removed before paying.</summary>
    LinesRemoved = 4,

    /// <summary>Amounts changed.</summary>
    PriceChanges = 5,

    /// <summary>Lines voided at the register.</summary>
    VoidedItems = 6,

    /// <summary>Lines given and rung up at value zero.</summary>
    Courtesies = 7,

    /// <summary>Drafts thrown away instead of charged.</summary>
    DraftsCancelled = 8,

    /// <summary>Quantities turned down after the item was in the cart.</summary>
    QuantityReduced = 9,

    /// <summary>Cart altered after the bill handed to the customer.</summary>
    AfterPreBill = 10,

    /// <summary>The same supervisor keeps authorizing.</summary>
    SameAuthorizer = 11,
}

/// <summary>
/// A suspicious run recorded for the supervisor to read. Attached to a cash session and
/// updated in place as the run grows.
/// </summary>
public class FraudAlert : Entity
{
    /// <summary>
    /// DetectedUtc and UpdatedUtc both start at nowUtc. Count, Threshold and Amount go through
    /// Update, so they are set in one place.
    /// </summary>
    public FraudAlert(Guid cashSessionId, string registerName, Guid userId, string userName,
        FraudPattern pattern, int count, int threshold, decimal amount, DateTime nowUtc)
    {
        CashSessionId = cashSessionId;
        RegisterName = registerName;
        UserId = userId;
        UserName = userName;
        Pattern = pattern;
        DetectedUtc = nowUtc;
        Update(count, threshold, amount, nowUtc);
    }

    /// <summary>Cash session the run happened in.</summary>
    public Guid CashSessionId { get; private set; }

    /// <summary>Register name, copied so the alert still reads once the terminal is edited or removed.</summary>
    public string RegisterName { get; private set; }

    /// <summary>Person whose activity tripped it.</summary>
    public Guid UserId { get; private set; }

    /// <summary>Copied for the same reason as <see cref="RegisterName"/>.</summary>
    public string UserName { get; private set; }

    /// <summary>What the person did.</summary>
    public FraudPattern Pattern { get; private set; }

    /// <summary>How many times.</summary>
    public int Count { get; private set; }

    /// <summary>The configured threshold.</summary>
    public int Threshold { get; private set; }

    /// <summary>Money moved by those acts.</summary>
    public decimal Amount { get; private set; }

    /// <summary>When the run first crossed the line.</summary>
    public DateTime DetectedUtc { get; private set; }

    /// <summary>Last time the run grew.</summary>
    public DateTime UpdatedUtc { get; private set; }

    /// <summary>When the alert was notified; null until then.</summary>
    public DateTime? NotifiedUtc { get; private set; }

    /// <summary>
    /// Null until Review is called, as are ReviewedBy and ReviewNote.
    /// </summary>
    public DateTime? ReviewedUtc { get; private set; }

    public string? ReviewedBy { get; private set; }

    public string? ReviewNote { get; private set; }

    /// <summary>
    /// Overwrites rather than adds, so the caller passes the run's running totals. DetectedUtc,
    /// Pattern and the review fields keep their values.
    /// </summary>
    public void Update(int count, int threshold, decimal amount, DateTime nowUtc)
    {
        Count = count;
        Threshold = threshold;
        Amount = amount;
        UpdatedUtc = nowUtc;
    }

    /// <summary>
    /// Each call overwrites the earlier time.
    /// </summary>
    public void MarkNotified(DateTime nowUtc)
    {
        NotifiedUtc = nowUtc;
    }

    /// <summary>
    /// A later review replaces the earlier one. The note is trimmed and cut to 500 characters, so a
    /// 620-character note keeps its first 500. A blank note is stored as null.
    /// </summary>
    public void Review(string by, string? note, DateTime nowUtc)
    {
        ReviewedUtc = nowUtc;
        ReviewedBy = by;
        ReviewNote = string.IsNullOrWhiteSpace(note)
            ? null
            : note.Trim()[..Math.Min(note.Trim().Length, 500)];
    }

    /// <summary>
    /// Strings start empty rather than null.
    /// </summary>
    private FraudAlert()
    {
        RegisterName = UserName = string.Empty;
    }
}
