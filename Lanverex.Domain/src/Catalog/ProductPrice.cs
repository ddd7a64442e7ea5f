using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>The price of one product in one price list.</summary>
public class ProductPrice
{
    private ProductPrice()
    {
    }

    public ProductPrice(Guid priceListId, Guid productId, decimal price)
    {
        PriceListId = priceListId;
        ProductId = productId;
        // Goes through SetPrice so construction and later edits refuse negatives alike; a price of
        // zero is accepted.
        SetPrice(price);
    }

    public Guid PriceListId { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal Price { get; private set; }

    /// <summary>The quantity from which this price applies; null when it always applies.</summary>
    public decimal? MinQuantity { get; private set; }

    public void SetPrice(decimal price)
    {
        if (price < 0)
            throw new DomainException("pricelist.price_negative", "El precio no puede ser negativo.");

        Price = price;
    }

    public void SetMinQuantity(decimal? minQuantity)
    {
        // Null clears the minimum; only an explicit zero or negative quantity is refused.
        if (minQuantity is <= 0)
            throw new DomainException("pricelist.min_quantity", "La cantidad desde la que aplica debe ser mayor que cero.");

        MinQuantity = minQuantity;
    }
}
