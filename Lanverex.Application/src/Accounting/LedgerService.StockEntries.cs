/*
 * Turns stock movements into ledger entries, one for each group of movements sharing a key. Groups
 * are built with StockKey, and each key is looked up as the Id of a production batch, an inventory
 * voucher or an adjustment. Documents already in the batch are merged with stored ones, and each
 * warehouse's branch is loaded once. The kind of document found decides the source, description
 * and posting rule of each entry.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Accounting;

public sealed partial class LedgerService : ILedgerPoster
{
    /// <summary>
    /// Returns an empty list when no movement has a type in StockTypes; otherwise one entry per
    /// group whose in or out value is nonzero, in group order.
    /// </summary>
    private async Task<List<StockEntry>> BuildEntriesForStockGroupsAsync(
        IReadOnlyList<StockMovement> movements,
        LedgerBatch batch,
        AccountingAccountsDto a,
        CancellationToken ct)
    {
        var groups = movements
            .Where(m => StockTypes.Contains(m.Type))
            .GroupBy(StockKey).ToList();
        // Returning here skips every query below.
        if (groups.Count == 0) return [];

        var keys = groups.Select(g => g.Key).ToList();
        // DistinctBy keeps the first copy of each Id, so a batch voucher wins over its stored
        // copy, and ToDictionary never meets a duplicate key.
        var vouchers = batch.Vouchers
            .Concat(await data.ListAsync(data.Query<InventoryVoucher>()
                .Where(v => keys.Contains(v.Id)), ct))
            .DistinctBy(v => v.Id)
            .ToDictionary(v => v.Id);
        var adjustments = batch.Adjustments
            .Concat(await data.ListAsync(data.Query<InventoryAdjustment>()
                .Where(x => keys.Contains(x.Id)), ct))
            .DistinctBy(x => x.Id)
            .ToDictionary(x => x.Id);
        var productions = batch.Productions
            .Concat(await data.ListAsync(data.Query<ProductionBatch>()
                .Where(p => keys.Contains(p.Id)), ct))
            .DistinctBy(p => p.Id)
            .ToDictionary(p => p.Id);
        // A group's warehouse, and so its branch, comes from its first movement only.
        var warehouseIds = groups.Select(g => g.First().WarehouseId).Distinct().ToList();
        var warehouseBranches = (await data.ListAsync(data.Query<Warehouse>()
            .Where(w => warehouseIds.Contains(w.Id)), ct))
            .ToDictionary(w => w.Id, w => w.BranchId);

        var entries = new List<StockEntry>();
        foreach (var g in groups)
        {
            var first = g.First();
            // Values are summed per sign, then rounded to two decimals: +3 at 2.50 and -1 at 4.00
            // give in 7.50 and out 4.00.
            decimal inAmount = Math.Round(g.Where(m => m.Quantity > 0)
                .Sum(m => m.Quantity * m.UnitCost), 2);
            decimal outAmount = Math.Round(g.Where(m => m.Quantity < 0)
                .Sum(m => -m.Quantity * m.UnitCost), 2);
            // Skips groups with no value, such as zero-cost movements.
            if (inAmount == 0 && outAmount == 0) continue;
            var number = first.DocumentNumber;
            // Order matters: a key found among productions is posted as production even if it is
            // also a voucher Id.
            if (productions.TryGetValue(g.Key, out var production))
                entries.Add(BuildEntry(first, g.Key,
                    LedgerSource.Production, $"Producción {production.Number} de {production.ProductName}",
                    PostingRules.Production(inAmount, outAmount, production.ProductName, a)));
            else if (vouchers.TryGetValue(g.Key, out var voucher))
            {
                // The voucher's concept picks the accounts used for its inventory movement.
                var (draw, contra) = PostingRules.VoucherContra(voucher.Concept, a);
                // Any direction other than In is labelled as an outflow.
                var action = voucher.Direction == Domain.Inventory.VoucherDirection.In ? "Ingreso" : "Egreso";
                entries.Add(BuildEntry(first, g.Key,
                    LedgerSource.InventoryVoucher, $"{action} de mercancía {voucher.Number}{(voucher.Notes is null ? "" : $": {voucher.Notes}")}",
                    PostingRules.InventoryMovement(inAmount, outAmount, draw, contra, $"{action} {voucher.Number}", $"{action} {voucher.Number}", a)));
            }
            else if (first.Type == MovementType.Initial)
                entries.Add(BuildEntry(first, g.Key,
                    LedgerSource.InitialStock, "Inventario inicial", PostingRules.InventoryMovement(inAmount, outAmount, a.ManualDebtOffset, a.ManualDebtOffset,
                    "Inventario inicial", "Inventario inicial", a)));
            else // adjustments / counts
            {
                // Null when the key matches no adjustment; the contra then falls back to
                // InventoryLoss.
                var reason = adjustments.GetValueOrDefault(g.Key);
                var contra = reason is { Reason: AdjustmentReason.InternalConsumption }
                    ? a.InternalUse
                    : a.InventoryLoss;
                // One physical-count movement marks the whole group as a count, and a count's
                // description leaves out adjustment notes.
                var isCount = g.Any(m => m.Type == MovementType.PhysicalCount);
                entries.Add(BuildEntry(first, g.Key,
                    LedgerSource.InventoryAdjustment, isCount ? $"Conteo físico {number}" : $"Ajuste de inventario {number}{(reason?.Notes is null ? "" : $": {reason.Notes}")}",
                    PostingRules.InventoryMovement(inAmount, outAmount, a.InventorySurplus, contra,
                        isCount ? $"Sobrante del conteo {number}" : $"Sobrante {number}",
                        isCount ? $"Faltante del conteo {number}" : $"Faltante {number}", a)));
            }
        }
        return entries;

        // The entry of one document's movements: dated and numbered by its first movement, in the
        // branch of its warehouse.
        StockEntry BuildEntry(StockMovement first, Guid key, LedgerSource source, string description, List<LedgerLine> lines) =>
            new(source, key, first.OccurredUtc, first.DocumentNumber, description, lines, first.UserId,
                warehouseBranches.TryGetValue(first.WarehouseId, out var branch) ? branch : null);
    }
}
