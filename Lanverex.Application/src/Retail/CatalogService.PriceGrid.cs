using Lanverex.Application.Abstractions;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Catalog;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    /// <summary>
    /// Lists all the conditions under which a product can be sold: the base "normal" price,
    /// plus one row per price list usable from the given branch. Each row is a
    /// (list id, label, current price, has-its-own-price-row-in-that-list, minimum quantity)
    /// tuple.
    /// </summary>
    public async Task<IReadOnlyList<(Guid? priceListId, string label, decimal price, bool isAssigned, decimal? minQuantity)>>
        PriceGridAsync(Product product, ProductPresentation? presentation, CancellationToken ct, Guid? branchId = null)
    {
        // Presentation-scoped price rows take precedence: for a presentation, query
        // `PresentationPrice` instead, so the "is assigned" flag reflects the presentation
        // the user actually picked. `minQuantity` is surfaced as per-row metadata (a
        // volume-break marker) for product-level rows only, never as an extra grid row.
        var listIds = presentation is not null
            ? await store.ListAsync(store.Query<PresentationPrice>().Where(p => p.PresentationId==presentation.Id).Select(p=>p.PriceListId), ct)
            : await store.ListAsync(store.Query<ProductPrice>().Where(p => p.ProductId==product.Id).Select(p=>p.PriceListId), ct);
        // Presentations get no minimum quantities. ToDictionary throws if the product has two rows
        // with a minimum in the same list.
        var minQtyByList = presentation is not null
            ? new Dictionary<Guid, decimal?>()
            : (await store.ListAsync(store.Query<ProductPrice>().Where(p => p.ProductId==product.Id && p.MinQuantity!=null), ct)).ToDictionary(p=>p.PriceListId,p=>p.MinQuantity);
        // The normal price always comes first, with no list id, and counts as assigned.
        var rows = new List<(Guid?, string, decimal, bool, decimal?)>
        {
            (null, "Precio normal", await SalePriceAsync(product, presentation, null, ct, branchId), true, null)
        };
        var usable = await UsableListsAsync(branchId, ct);
        foreach (var l in usable)
        {
            var isAssigned = listIds.Contains(l.Id);
            // Only product-level rows assigned to the list carry a minimum. The product row's own
            // value wins, else the list's: a null row minimum with a list minimum of 5 gives 5.
            var minQty = isAssigned && presentation is null
                ? (minQtyByList.GetValueOrDefault(l.Id) ?? l.MinQuantity) : (decimal?)null;
            rows.Add((l.Id, l.Name, await SalePriceAsync(product, presentation, l.Id, ct, branchId), isAssigned, minQty));
        }
        // The grid holds one row plus one per usable list, so it is never empty.
        return rows;
    }
}
