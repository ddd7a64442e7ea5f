/*
 * Declares private nested records for CatalogService: a product snapshot with cost, price, tax and
 * tracking flags, and a warehouse-to-column mapping.
 */
namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    private sealed partial record ImportPlan;
    /// <summary>
    /// Being a positional record, two instances compare equal only when all ten values match.
    /// </summary>
    private sealed record KnownProduct(
        Guid Id,
        string Code,
        decimal Cost,
        decimal Price,
        bool IsIngredient,
        bool HasLiquorTax,
        decimal LiquorTaxPerUnit,
        bool TrackStock,
        bool TracksLots,
        bool TracksSerials);
    /// <summary>
    /// Ties a warehouse id to a column and its names.
    /// </summary>
    private sealed record StockColumn(Guid WarehouseId, string Column, string Name, string Branch);
}
