using Lanverex.Domain.Common;

namespace Lanverex.Domain.Accounting;

/// <summary>What produced an entry — the source document.</summary>
public enum LedgerSource
{
    /// <summary>A sale.</summary>
    Sale = 1,

    /// <summary>A return of goods.</summary>
    SaleReturn = 2,

    /// <summary>A purchase.</summary>
    Purchase = 3,

    /// <summary>A return to a supplier.</summary>
    PurchaseReturn = 4,

    /// <summary>A correction of a purchase.</summary>
    PurchaseCorrection = 5,

    /// <summary>A cash session close.</summary>
    CashClose = 6,

    /// <summary>Customer collection.</summary>
    CashReceipt = 7,

    /// <summary>Payment to a supplier.</summary>
    SupplierPayment = 8,

    /// <summary>Hand-entered debt (account receivable or payable).</summary>
    ManualDebt = 9,

    /// <summary>Cash in or out with a business concept.</summary>
    CashMovement = 10,

    /// <summary>Layaway.</summary>
    Layaway = 11,

    /// <summary>Gift-card load.</summary>
    GiftCard = 12,

    /// <summary>Inventory adjustment.</summary>
    InventoryAdjustment = 13,

    /// <summary>Inventory voucher (stock in or out).</summary>
    InventoryVoucher = 14,

    /// <summary>Production.</summary>
    Production = 15,

    /// <summary>Opening inventory balance.</summary>
    InitialStock = 16,

    /// <summary>Payroll recognition.</summary>
    Payroll = 17,

    /// <summary>Payroll payment.</summary>
    PayrollPayment = 18,

    /// <summary>Advance to an employee.</summary>
    Advance = 19,

    /// <summary>Deduction applied against an employee advance.</summary>
    AdvanceApplication = 20,

    /// <summary>Accrual and redemption of customer loyalty points.</summary>
    LoyaltyPoints = 21,

    /// <summary>A treasury document: liability payment, retention suffered or card settlement.</summary>
    Treasury = 22,

    /// <summary>Annual close.</summary>
    YearClose = 40,
}

/// <summary>
/// A journal entry: a set of lines that must balance (debits equal credits). Entries are
/// immutable — corrections are reversal entries.
/// </summary>
public class JournalEntry : Entity, IImmutableDocument
{
    /// <summary>
    /// Builds and validates the whole entry. Any failure throws, so an unbalanced or one-sided
    /// entry never exists as an object.
    /// </summary>
    public JournalEntry(DateOnly date, DateTime postedUtc, LedgerSource source, Guid sourceId,
        int sequence, string voucher, string description,
        IEnumerable<(string Account, string? ThirdPartyId, string? ThirdPartyName, string Detail, decimal Debit, decimal Credit)> lines,
        Guid userId, Guid? branchId = default)
    {
        Date = date;
        PostedUtc = postedUtc;
        Source = source;
        SourceId = sourceId;
        Sequence = sequence;
        Voucher = voucher;
        Description = description;
        UserId = userId;

        // Lines with both sides zero are dropped before any check. They neither count toward the
        // two-line minimum nor get a line number.
        foreach (var (account, thirdPartyId, thirdPartyName, detail, debit, credit) in lines
            .Where(l => l.Debit != 0m || l.Credit != 0m))
        {
            // Each line is one-sided and non-negative: (50, 0) and (0, 50) pass, while (-50, 0) or
            // (50, 50) throws ledger.line.
            if (debit < 0m || credit < 0m || (debit != 0m && credit != 0m))
                throw new DomainException("ledger.line", "Cada línea del asiento va al débito o al crédito, con valor positivo.");

            // LineNo is 1-based over the kept lines only. Amounts are rounded to two places with
            // Math.Round's default to-even rule, so 10.125 becomes 10.12. Every line gets the same
            // BranchId.
            _lines.Add(new JournalLine(Id, _lines.Count + 1, account, thirdPartyId, thirdPartyName, detail,
                Math.Round(debit, 2), Math.Round(credit, 2)) { BranchId = branchId });
        }

        // This also rejects an entry with no lines at all, whose sums of 0 = 0 would otherwise
        // pass the balance check.
        if (_lines.Count < 2)
            throw new DomainException("ledger.empty", "El asiento necesita al menos un débito y un crédito.");

        // The sums are compared exactly after rounding, with no tolerance. Debits of 100.00 +
        // 19.00 against a credit of 119.00 pass. One cent off throws ledger.unbalanced with both
        // sums in the message.
        if (_lines.Sum(l => l.Debit) != _lines.Sum(l => l.Credit))
            throw new DomainException("ledger.unbalanced",
                $"El asiento de {voucher} no cuadra: débitos {_lines.Sum(l => l.Debit):N2}, créditos {_lines.Sum(l => l.Credit):N2}.");
    }

    /// <summary>Accounting date.</summary>
    public DateOnly Date { get; private set; }

    /// <summary>When it was recorded.</summary>
    public DateTime PostedUtc { get; private set; }

    /// <summary>Which kind of document produced it.</summary>
    public LedgerSource Source { get; private set; }

    /// <summary>Id of the source document.</summary>
    public Guid SourceId { get; private set; }

    /// <summary>Sequence number of the entry.</summary>
    public int Sequence { get; private set; }

    /// <summary>Voucher number shown to the user.</summary>
    public string Voucher { get; private set; }

    /// <summary>What the entry is about.</summary>
    public string Description { get; private set; }

    /// <summary>Who recorded it.</summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Filled only by the constructor; Lines exposes it read-only, and Total equals the credit sum
    /// by construction.
    /// </summary>
    private readonly List<JournalLine> _lines = new();

    /// <summary>The lines.</summary>
    public IReadOnlyCollection<JournalLine> Lines => _lines;

    /// <summary>Entry total (sum of debits).</summary>
    public decimal Total => _lines.Sum(l => l.Debit);

    /// <summary>
    /// Voucher and Description start empty rather than null.
    /// </summary>
    private JournalEntry()
    {
        Voucher = Description = string.Empty;
    }
}

/// <summary>One debit or credit line of a journal entry.</summary>
public class JournalLine
{
    private JournalLine()
    {
        Account = Detail = string.Empty;
    }

    internal JournalLine(Guid entryId, int lineNo, string account,
        string? thirdPartyId, string? thirdPartyName,
        string detail, decimal debit, decimal credit)
    {
        EntryId = entryId;
        LineNo = lineNo;
        Account = account;
        // A blank third-party id or name is stored as null; other values are trimmed.
        ThirdPartyId = string.IsNullOrWhiteSpace(thirdPartyId) ? null : thirdPartyId.Trim();
        ThirdPartyName = string.IsNullOrWhiteSpace(thirdPartyName) ? null : thirdPartyName.Trim();
        Detail = detail;
        Debit = debit;
        Credit = credit;
    }

    /// <summary>Header id.</summary>
    public Guid EntryId { get; private set; }

    /// <summary>Line number.</summary>
    public int LineNo { get; private set; }

    /// <summary>Chart account code.</summary>
    public string Account { get; private set; }

    /// <summary>Document number of the line's third party; null on a line without one.</summary>
    public string? ThirdPartyId { get; private set; }

    /// <summary>Name of the line's third party.</summary>
    public string? ThirdPartyName { get; private set; }

    /// <summary>What the line is about.</summary>
    public string Detail { get; private set; }

    /// <summary>Debit value (0 on a credit line).</summary>
    public decimal Debit { get; private set; }

    /// <summary>Credit value (0 on a debit line).</summary>
    public decimal Credit { get; private set; }

    /// <summary>Branch the line's document was generated in; null when there is none.</summary>
    public Guid? BranchId { get; internal set; }
}
