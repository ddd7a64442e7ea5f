using Lanverex.Domain.Common;

namespace Lanverex.Domain.Restaurant;

/// <summary>What was paid out of a till to settle a waiter's tips for a period. Registered on a
/// licensed device, it leaves a voucher the waiter signs and keeps.</summary>
public class TipPayout : Entity
{
    private TipPayout() { Name = string.Empty; }

    public TipPayout(Guid? waiterId, string name, DateOnly from, DateOnly to, decimal amount,
        Guid? cashMovementId, Guid paidById, DateTime nowUtc)
    {
        if (amount <= 0) throw new DomainException("tip_payout.amount", "El valor a pagar debe ser mayor que cero.");
        // From equal to To is allowed: a single-day period.
        if (to < from) throw new DomainException("tip_payout.period", "El periodo no es válido.");
        WaiterId = waiterId;
        Name = name;
        From = from;
        To = to;
        // Rounded to whole pesos with halves going up, so 15000.5 becomes 15001. The positivity
        // check runs before this rounding.
        Amount = Math.Round(amount, 0, MidpointRounding.AwayFromZero);
        CashMovementId = cashMovementId;
        PaidById = paidById;
        PaidUtc = nowUtc;
    }

    public Guid? WaiterId { get; private set; }
    public string Name { get; private set; }
    public DateOnly From { get; private set; }
    public DateOnly To { get; private set; }
    public decimal Amount { get; private set; }
    public Guid? CashMovementId { get; private set; }
    public Guid PaidById { get; private set; }
    public DateTime PaidUtc { get; private set; }
}
