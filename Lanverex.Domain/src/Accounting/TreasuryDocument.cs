using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Accounting;

/// <summary>
/// One line of a treasury document: an account of the company's chart, an optional detail
/// and the amount.
/// </summary>
public sealed record TreasuryLine(string Account, string? Detail, decimal Amount);

/// <summary>
/// Which movement a treasury document records: a liability payment, a retention suffered or
/// a card settlement.
/// </summary>
public enum TreasuryKind
{
    /// <summary>A payment toward a liability.</summary>
    LiabilityPayment = 1,

    /// <summary>A retention a third party applied to this company's invoices.</summary>
    RetentionSuffered = 2,

    /// <summary>What a card acquirer pays in, net of commission.</summary>
    CardSettlement = 3,
}

/// <summary>
/// A treasury document: who moved how much, how it moved, and against which accounts. A
/// card settlement's <see cref="CashSessionId"/> names the till it clears.
///
/// Annulling is its own act, done once (<see cref="Void"/>).
/// </summary>
public partial class TreasuryDocument : Entity
{
    /// <summary>
    /// Strings start empty rather than null.
    /// </summary>
    private TreasuryDocument()
    {
        Number = PartyName = UserName = string.Empty;
    }

    public TreasuryDocument(string number, TreasuryKind kind, DateTime occurredUtc,
        Guid? partyId, string partyName, string? partyDocument,
        PaymentMethod? method, Guid? cashSessionId,
        string? reference, string? note, IEnumerable<TreasuryLine> lines, Guid userId,
        string userName)
    {
        // Zero lines are dropped and the rest are rounded to cents away from zero, so 10.005
        // becomes 10.01. JournalEntry's default rounding would give 10.00.
        List<TreasuryLine> kept = [.. lines
            .Where(l => l.Amount != 0m)
            .Select(l => l with { Amount = Math.Round(l.Amount, 2, MidpointRounding.AwayFromZero) })];
        // Checked after filtering, so a set of lines that are all zero throws treasury.empty.
        if (kept.Count == 0)
            throw new DomainException("treasury.empty", "Digite al menos un valor.");
        // Negative amounts are refused, not netted against positive ones.
        if (kept.Any(l => l.Amount < 0m))
            throw new DomainException("treasury.negative", "Los valores deben ser mayores que cero.");
        // A party name is required even when partyId is given.
        if (string.IsNullOrWhiteSpace(partyName))
            throw new DomainException("treasury.party", "Indique a quién se le paga o quién practicó la retención.");

        Number = number;
        Kind = kind;
        OccurredUtc = occurredUtc;
        PartyId = partyId;
        PartyName = Names.Upper(partyName);
        // Keeps letters and digits only, so "900.123.456-7" becomes "9001234567". Nothing left
        // means null.
        string digits = new((partyDocument ?? "").Where(char.IsLetterOrDigit).ToArray());
        PartyDocument = digits.Length == 0 ? null : digits;
        Method = method;
        CashSessionId = cashSessionId;
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        Lines = kept;
        // Total is the sum of the rounded kept lines, so it matches Lines exactly.
        Total = kept.Sum(l => l.Amount);
        UserId = userId;
        UserName = userName;
    }

    /// <summary>Document number.</summary>
    public string Number { get; private set; }

    /// <summary>Which movement this is.</summary>
    public TreasuryKind Kind { get; private set; }

    /// <summary>Date of the movement.</summary>
    public DateTime OccurredUtc { get; private set; }

    /// <summary>The third party the movement is about, when known.</summary>
    public Guid? PartyId { get; private set; }

    /// <summary>Name of the third party, stored uppercase.</summary>
    public string PartyName { get; private set; }

    /// <summary>Document number of the third party, when there is one.</summary>
    public string? PartyDocument { get; private set; }

    /// <summary>How the money moved.</summary>
    public PaymentMethod? Method { get; private set; }

    /// <summary>The till a card settlement clears.</summary>
    public Guid? CashSessionId { get; private set; }

    /// <summary>Reference of the movement.</summary>
    public string? Reference { get; private set; }

    /// <summary>Free-text note.</summary>
    public string? Note { get; private set; }

    /// <summary>Sum of the lines.</summary>
    public decimal Total { get; private set; }

    /// <summary>When the document was annulled; null while it stands.</summary>
    public DateTime? VoidedUtc { get; private set; }
    public bool IsVoided => VoidedUtc is not null;

    /// <summary>Why it was annulled.</summary>
    public string? VoidReason { get; private set; }

    /// <summary>Who annulled it.</summary>
    public Guid? VoidedById { get; private set; }

    /// <summary>Who typed the document.</summary>
    public Guid UserId { get; private set; }

    /// <summary>Their name, copied onto the document.</summary>
    public string UserName { get; private set; }

    /// <summary>The lines — always at least one.</summary>
    public IReadOnlyList<TreasuryLine> Lines { get; private set; } = Array.Empty<TreasuryLine>();

    /// <summary>Annuls the document. One act, once.</summary>
    public void Void(string reason, Guid userId, DateTime nowUtc)
    {
        // Checked before the reason, so a second Void fails with treasury.voided even with a blank
        // reason. Nothing changes when either check throws.
        if (IsVoided)
            throw new DomainException("treasury.voided", "Ese documento ya está anulado.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new DomainException("treasury.void_reason", "Indique por qué se anula.");
        // The reason is stored trimmed.
        VoidedUtc = nowUtc;
        VoidReason = reason.Trim();
        VoidedById = userId;
    }
}
