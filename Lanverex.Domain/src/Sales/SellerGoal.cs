/*
 * Stores one seller's monthly sales target; the constructor checks that the year is 2000 to 2100
 * and the month is 1 to 12 before recording the period.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Meta de venta de un vendedor en un mes.
/// </summary>
public class SellerGoal : Entity
{
    private SellerGoal() { }

    public SellerGoal(Guid sellerId, int year, int month, decimal amount)
    {
        if (year is < 2000 or > 2100 || month is < 1 or > 12)
            throw new DomainException("seller_goal.period", "Elija un mes válido.");
        SellerId = sellerId;
        Year = year;
        Month = month;
        SetAmount(amount);
    }

    public Guid SellerId { get; private set; }
    public int Year { get; private set; }
    public int Month { get; private set; }
    public decimal Amount { get; private set; }

    public void SetAmount(decimal amount)
    {
        if (amount <= 0) throw new DomainException("seller_goal.amount", "La meta debe ser mayor que cero.");
        // Rounded to a whole number with halves going away from zero, so 1,500.5 becomes 1,501 and
        // 1,500.4 becomes 1,500.
        Amount = Math.Round(amount, 0, MidpointRounding.AwayFromZero);
    }
}
