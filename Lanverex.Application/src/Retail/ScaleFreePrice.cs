using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Retail;

/// <summary>
/// El producto con que se venden y contabilizan las líneas de precio libre (PLU 0) de los
/// tiquetes de la balanza: uno solo, creado la primera vez que se necesita. Su impuesto y su
/// nombre se cambian en <see cref="LabelScaleService.SetFreePriceTaxAsync"/>.
/// </summary>
public static class ScaleFreePrice
{
    public const string Code = "PRECIO-LIBRE";

    /// <summary>El producto de precio libre; si aún no existe se agrega (lo guarda quien llama).</summary>
    public static async Task<Product> EnsureProductAsync(IDataStore data, CancellationToken ct)
    {
        var product = await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Code == Code && p.DeletedUtc == null), ct);
        if (product is not null) return product;
        // The business's default tax when it is active, else the first active one.
        var business = await data.FirstOrDefaultAsync(data.Query<BusinessProfile>(), ct);
        var taxes = await data.ListAsync(data.Query<TaxRate>().Where(t => t.IsActive).OrderBy(t => t.Code), ct);
        var tax = taxes.FirstOrDefault(t => t.Id == business?.DefaultTaxRateId) ?? taxes.FirstOrDefault()
            ?? throw AppException.Conflict("scale.free_price_tax", "Cree un impuesto antes de vender precio libre de la balanza.");
        product = new Product(Code, "Precio libre balanza", null, "UND", SaleMode.Unit, tax.Id, 0m, 0m, false);
        product.SetAsksPrice(true);
        data.Add(product);
        return product;
    }
}
