using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>
/// An alternative way of selling the SAME product - "BOX OF 24" is 24 bottles at its
/// own price and its own barcode. The product keeps ONE stock: a box sold and a single
/// bottle sold both come out of it, each at its equivalence.
/// </summary>
public class ProductPresentation : Entity
{
    private ProductPresentation()
    {
        Name = string.Empty;
    }

    /// <summary>Creates a presentation; only the product does this.</summary>
    internal ProductPresentation(Guid productId, string name, decimal factor, decimal price, string? barcode)
    {
        ProductId = productId;
        // Name is set first because the compiler does not count assignments made inside Update as
        // initialising it.
        Name = string.Empty;
        Update(name, factor, price, barcode);
    }

    /// <summary>The product this is a way of selling.</summary>
    public Guid ProductId { get; private set; }

    /// <summary>What the cashier sees - "BOX OF 24", "PACK OF 6", "KILO".</summary>
    public string Name { get; private set; }

    /// <summary>How many of the product's own unit one of these is - 24 bottles, or
    /// 500 grams for a 500-gram block of cheese. Stock moves by this.</summary>
    public decimal Factor { get; private set; }

    /// <summary>The presentation's own price.</summary>
    public decimal Price { get; private set; }

    /// <summary>Its own barcode, so a box can be scanned as what it is sold as.</summary>
    public string? Barcode { get; private set; }

    public bool IsPurchaseDefault { get; internal set; }

    internal void Update(string name, decimal factor, decimal price, string? barcode)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("presentation.name_required", "La presentación necesita un nombre.");

        // Zero is refused because stock moves by the factor, so a zero-factor sale would move
        // nothing.
        if (factor <= 0)
            throw new DomainException("presentation.factor", "La equivalencia debe ser mayor que cero.");

        if (price < 0)
            throw new DomainException("presentation.price", "El precio no puede ser negativo.");

        Name = Names.Upper(name);
        Factor = factor;
        Price = price;

        // A blank or whitespace-only barcode becomes null, meaning no barcode. Outer spaces are
        // trimmed and inner spaces are refused below.
        var normalized = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
        if (normalized is not null && normalized.Any(char.IsWhiteSpace))
            throw new DomainException("presentation.barcode_spaces", "El código de barras de la presentación no lleva espacios.");
        Barcode = normalized;
    }
}
