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
    private readonly IDataStore store;
    private readonly IOperatorNameResolver operatorNames;

    public async Task<List<TransferDto>> ToTransferDtosAsync(IReadOnlyList<StockTransfer> transfers, CancellationToken ct)
    {
        var all = (await store.ListAsync(store.Query<Warehouse>(), ct)).ToDictionary(w => w.Id);
        var warehouses = all.ToDictionary(w => w.Key, w => w.Value.Name);
        // Lot ids are gathered across all transfers and made distinct, so one query resolves every
        // lot number.
        var lotIds = transfers.SelectMany(t => t.Lines).Where(l => l.LotId.HasValue).Select(l => l.LotId!.Value).Distinct().ToList();
        var lots = await store.ListAsync(store.Query<Lot>().Where(l => lotIds.Contains(l.Id)), ct);
        var lotNumbers = lots.ToDictionary(l => l.Id, l => l.Number);
        var users = await operatorNames.UserNamesAsync(ct);

        // Missing warehouse, lot or user names become empty strings. A null dispatcher or receiver
        // stays null.
        return transfers.Select(t => new TransferDto(
            t.Id, t.Number,
            t.SourceWarehouseId, warehouses.GetValueOrDefault(t.SourceWarehouseId, ""),
            t.DestinationWarehouseId, warehouses.GetValueOrDefault(t.DestinationWarehouseId, ""),
            t.ScheduledUtc, t.DispatchedUtc, t.DispatchedById == null ? null : users.GetValueOrDefault(t.DispatchedById.Value, ""),
            t.ReceivedUtc, t.ReceivedById == null ? null : users.GetValueOrDefault(t.ReceivedById.Value, ""),
            t.Status.ToString(),
            t.Lines.Count,
            t.Lines.Sum(l => l.Amount),
            t.Lines.Sum(l => l.ShippedQuantity),
            t.Lines.Sum(l => l.ReceivedQuantity),
            t.Lines.Sum(l => l.OpenShipmentQuantity),
            t.OpenAmountValue,
            t.Lines.Select(l => new TransferLineDto(
                l.Id, l.ProductId, l.Product?.Name ?? "",
                l.UnitId, l.Unit?.Code ?? "",
                l.Quantity, l.LineCost, l.Amount,
                l.UnitId2, l.UnitId2 == null ? null : l.Unit2?.Code,
                l.Quantity2, l.Capacity2,
                l.ShippedQuantity, l.ReceivedQuantity,
                l.LotId, l.LotId == null ? null : "", l.LotId == null ? null : lotNumbers.GetValueOrDefault(l.LotId.Value, ""), null)).ToList()))
            .ToList();
    }

    public async Task<List<CountDto>> ToCountDtosAsync(IReadOnlyList<PhysicalCount> counts, bool withLines, CancellationToken ct)
    {
        var warehouses = (await store.ListAsync(store.Query<Warehouse>(), ct)).ToDictionary(w => w.Id, w => w.Name);
        var users = await operatorNames.UserNamesAsync(ct);
        var result = new List<CountDto>();
        // Counts are handled one after another, each awaiting its own expected lookup.
        foreach (var c in counts)
        {
            // Open counts with lines take fresh expected quantities, and only lines with a lot are
            // passed in; closed counts and summaries keep the stored ExpectedQuantity.
            Dictionary<Guid, decimal> expected = withLines && c.Status == PhysicalCountStatus.Open
                ? await ExpectedAtCountAsync(c, c.Lines.Where(l => l.LotId != null).ToList(), ct)
                : c.Lines.ToDictionary(l => l.Id, l => l.ExpectedQuantity);
            // Lines sort by lot number. Difference is counted minus expected and stays null until
            // counted, e.g. expected 10, counted 7 gives -3.
            var lineDtos = c.Lines.OrderBy(l => l.LotNumber).Select(l => new CountLineDto(
                l.Id, l.ProductId, l.Product?.Name ?? "",
                l.LotId ?? Guid.Empty, l.LotNumber,
                expected[l.Id], l.CountedQuantity,
                l.CountedQuantity == null ? null : l.CountedQuantity - expected[l.Id])).ToList();
            // The total difference sums counted lines only. The last flag is set only for an open
            // count with a counted line whose expected is zero or below.
            result.Add(new CountDto(
                c.Id, c.Number, c.WarehouseId, warehouses.GetValueOrDefault(c.WarehouseId, ""),
                c.Scope, c.OpenedUtc, users.GetValueOrDefault(c.OpenedById, ""), c.Status, c.AdjustmentNumber,
                c.Lines.Count(l => l.CountedQuantity != null), c.Lines.Count,
                lineDtos.Where(l => l.Difference != null).Sum(l => l.Difference!.Value),
                withLines ? lineDtos : new List<CountLineDto>(),
                c.Status == PhysicalCountStatus.Open && lineDtos.Any(l => l.Difference != null && l.Expected <= 0)));
        }
        return result;
    }
}
