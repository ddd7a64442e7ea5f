/*
 * Records one points change for a customer, tied to a sale. Every value is stored exactly as the
 * caller passes it, with no validation.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Customers;

/// <summary>Un movimiento de puntos de un cliente, ligado a una venta.</summary>
public class LoyaltyMovement : Entity
{
    // Para Dapper

#pragma warning disable CS8618
    private LoyaltyMovement()
    {
        Document = string.Empty;
    }
#pragma warning restore CS8618

    public LoyaltyMovement(Guid customerId, LoyaltyMovementKind kind, int points, int balance,
        Guid saleId, string document, DateTime nowUtc)
    {
        CustomerId = customerId;
        Kind = kind;
        // No sign or range check is made on Points here.
        Points = points;
        // Balance is a caller-supplied snapshot. Nothing here checks that it agrees with Points or
        // with the customer's LoyaltyPoints.
        Balance = balance;
        SaleId = saleId;
        Document = document;
        OccurredUtc = nowUtc;
    }

    public Guid CustomerId { get; private set; }
    public LoyaltyMovementKind Kind { get; private set; }
    public int Points { get; private set; }
    public int Balance { get; private set; }
    public Guid SaleId { get; private set; }
    public string Document { get; private set; }
    public DateTime OccurredUtc { get; private set; }
}
