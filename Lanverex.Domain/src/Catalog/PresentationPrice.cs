/*
 * Holds one presentation's price in one price list. The constructor sets it through SetPrice, so a
 * negative price is refused both on creation and on every later change, while zero is accepted.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>The price of one presentation in one price list.</summary>
public class PresentationPrice
{
    private PresentationPrice()
    {
    }

    public PresentationPrice(Guid priceListId, Guid presentationId, decimal price)
    {
        PriceListId = priceListId;
        PresentationId = presentationId;
        SetPrice(price);
    }

    public Guid PriceListId { get; private set; }
    public Guid PresentationId { get; private set; }
    public decimal Price { get; private set; }

    public void SetPrice(decimal price)
    {
        if (price < 0)
            throw new DomainException("pricelist.price_negative", "El precio no puede ser negativo.");

        Price = price;
    }
}
