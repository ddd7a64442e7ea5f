namespace Lanverex.Domain.Catalog;

/// <summary>
/// Barcode belonging to a product. One product can have several (a unit and the box).
/// </summary>
public class ProductBarcode
{
    private ProductBarcode()
    {
        Code = string.Empty;
    }

    /// <summary>
    /// Code is stored as given: it is not trimmed, cased or checked for blanks here.
    /// </summary>
    public ProductBarcode(Guid productId, string code)
    {
        ProductId = productId;
        Code = code;
    }

    public Guid ProductId { get; private set; }
    public string Code { get; private set; }
}
