using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Read-model builders for stock transfers and physical counts.
/// Only id-resolution (warehouse/lot names, actor ids) is done here.
/// </summary>
public sealed partial class InventoryOpsService
{
    private IDataStore store => _data;
    private InventoryService operatorNames => _inventory;

    public async Task<List<CountDto>> ToCountDtosAsync(IReadOnlyList<PhysicalCount> counts, bool withLines, CancellationToken ct)
    {
        var warehouses = (await store.ListAsync(store.Query<Warehouse>(), ct)).ToDictionary(w => w.Id, w => w.Name);
        var users = await operatorNames.UserNamesAsync(ct);
        var result = new List<CountDto>();
        // Counts are handled one after another, each awaiting its own expected lookup.
        foreach (var c in counts)
        {
            // Open counts with lines take fresh expected quantities; closed counts and summaries keep
            // the expected the count was reconciled with, or the one frozen at opening.
            Dictionary<Guid, decimal> expected = withLines && c.Status == PhysicalCountStatus.Open
                ? await ExpectedAtCountAsync(c, c.Lines, ct)
                : c.Lines.ToDictionary(l => l.ProductId, l => l.ExpectedAtCount ?? l.Expected);
            // Lines sort by product name. Difference is counted minus expected and stays 0 until
            // counted, e.g. expected 10, counted 7 gives -3.
            var lineDtos = CountLines(c.Lines.OrderBy(l => l.ProductName), expected);
            // The difference value sums counted lines only, at their unit cost. The last flag is set
            // for an open count with a counted line under approval, the rule ApplyCountAsync applies.
            result.Add(new CountDto(
                c.Id, c.Number, c.WarehouseId, warehouses.GetValueOrDefault(c.WarehouseId, ""),
                c.Scope, c.OpenedUtc, users.GetValueOrDefault(c.OpenedById, ""), (CountState)c.Status, c.AdjustmentNumber,
                c.Lines.Count(l => l.Counted != null), c.Lines.Count,
                lineDtos.Where(l => l.Counted != null).Sum(l => l.Difference * l.UnitCost),
                withLines ? lineDtos : new List<CountLineDto>(),
                c.Status == PhysicalCountStatus.Open && lineDtos.Any(l => l.Counted != null && l.NeedsAuthorization)));
        }
        return result;
    }
}
