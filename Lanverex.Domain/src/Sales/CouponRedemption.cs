using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>Registro del canje de un cupón en una venta: para ver quién lo usó y cuánto.</summary>
public class CouponRedemption : Entity
{
    private CouponRedemption()
    {
    }

    /// <summary>
    /// The values are stored as given, without validation. The customer id is required and can
    /// never be null.
    /// </summary>
    public CouponRedemption(Guid couponId, Guid saleId, Guid customerId, decimal amount, DateTime nowUtc)
    {
        CouponId = couponId;
        SaleId = saleId;
        CustomerId = customerId;
        Amount = amount;
        RedeemedUtc = nowUtc;
    }

    public Guid CouponId { get; private set; }
    public Guid SaleId { get; private set; }
    public Guid CustomerId { get; private set; }
    public decimal Amount { get; private set; }
    public DateTime RedeemedUtc { get; private set; }
}
