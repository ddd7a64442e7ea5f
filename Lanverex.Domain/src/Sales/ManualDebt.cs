using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Deuda registrada a mano: un tercero que debe o a quien se le debe, con su
/// monto, fecha y vencimiento opcional.
/// </summary>
public class ManualDebt : Entity, IImmutableDocument
{
    /// <summary>
    /// Kept for EF Core materialization.
    /// </summary>
    private ManualDebt() => Number = PartyName = string.Empty;

    public ManualDebt(string number, ManualDebtSide side, Guid partyId, string partyName,
        decimal amount, DateOnly date, DateOnly? dueOn, string? reference, string? notes,
        DateTime createdUtc, Guid userId)
    {
        // The amount must be positive; whether the debt is owed to or by the party comes from
        // Side.
        if (amount <= 0)
            throw new DomainException("manual_debt.amount", "El valor de la deuda debe ser mayor que cero.");
        // A due date on the same day as the debt is allowed; only an earlier date fails.
        if (dueOn is { } d && d < date)
            throw new DomainException("manual_debt.due", "El vencimiento no puede ser anterior a la fecha de la deuda.");

        Number = number;
        Side = side;
        PartyId = partyId;
        PartyName = partyName;
        Amount = amount;
        Date = date;
        DueOn = dueOn;
        // Blank reference and notes are stored as null. Notes are trimmed but not length-limited
        // here.
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        CreatedUtc = createdUtc;
        UserId = userId;
    }

    public string Number { get; private set; }
    /// <summary>Cara en que aparece la deuda: por cobrar (el tercero debe) o por pagar (se le debe).</summary>
    public ManualDebtSide Side { get; private set; }
    public Guid PartyId { get; private set; }
    public string PartyName { get; private set; }
    /// <summary>Monto inicial de la deuda.</summary>
    public decimal Amount { get; private set; }
    public DateOnly Date { get; private set; }
    public DateOnly? DueOn { get; private set; }
    /// <summary>Documento del que viene la deuda.</summary>
    public string? Reference { get; private set; }
    public string? Notes { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public Guid UserId { get; private set; }
}
