/*
 * Part of the point-of-sale service. It reports on-hand quantities at a register's warehouse,
 * marks dining-order items as paid by a sale and flags the order's tables for cleaning, and lists
 * held sale drafts with their cashier names.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    public async Task<Dictionary<Guid, decimal?>> GetCostsAsync(
        IEnumerable<Product> products, Guid registerId, CancellationToken ct)
    {
        // Only stock-tracked products qualify, and kits only when produced in batches; other
        // products are left out of the result entirely, not mapped to null.
        var ids = products
            .Where(p => p.TrackStock && (p.Kind != ProductKind.Kit || p.ProducedInBatches))
            .Select(p => p.Id).ToList();
        if (ids.Count == 0) return new Dictionary<Guid, decimal?>();
        var warehouseId = await _reference.WarehouseForRegisterAsync(registerId, ct);
        var levels = await _data.ListAsync(
            _data.Query<StockLevel>()
                .Where(s => s.WarehouseId == warehouseId && ids.Contains(s.ProductId))
                .Select(s => new { s.ProductId, s.Quantity }), ct);
        var qtyByProduct = levels.ToDictionary(s => s.ProductId, s => s.Quantity);
        // Every qualifying id gets an entry, with null when the warehouse has no stock row; e.g.
        // ids A and B with only A stocked at 5 gives {A:5, B:null}.
        return ids.ToDictionary(id => id, id => qtyByProduct.TryGetValue(id, out var qty) ? qty : (decimal?)null);
    }

    private async Task MarkOrderItemsPaidAsync(
        Guid orderId, IReadOnlyList<Guid> itemIds, Guid saleId, CancellationToken ct)
    {
        var order = await _data.FirstOrDefaultAsync(_data.Query<DiningOrder>().Where(o => o.Id == orderId), ct)
                    ?? throw AppException.NotFound("order.not_found", "La cuenta ya no existe.");
        // If any requested item is no longer billable on the order, the whole charge fails with a
        // conflict before anything changes.
        if (itemIds.Any(id => !order.Billable.Any(i => i.Id == id)))
            throw AppException.Conflict("order.changed", "La cuenta cambió mientras se cobraba (otro cobro o un traslado). Vuelva a cargarla.");
        // The tables are flagged for cleaning only when MarkPaid returns true.
        if (!order.MarkPaid(itemIds, saleId, _clock.UtcNow))
            return;
        var tableIds = order.Tables;
        var tables = await _data.ListAsync(_data.Query<DiningTable>().Where(t => tableIds.Contains(t.Id)), ct);
        foreach (var table in tables)
            table.SetNeedsCleaning(true);
    }

    public async Task<IReadOnlyList<HeldDraftDto>> ListHeldDraftsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("sales.create");
        var held = await _data.ListAsync(
            _data.Query<SaleDraft>().Where(d => d.Status == DraftStatus.Held).OrderBy(d => d.UpdatedUtc), ct);
        // Users are loaded once so each draft's name is a dictionary lookup; an unknown UserId
        // yields an empty name.
        var users = await _data.ListAsync(_data.Query<User>().Select(u => new { u.Id, u.DisplayName }), ct);
        var userNames = users.ToDictionary(u => u.Id, u => u.DisplayName);
        var result = new List<HeldDraftDto>();
        foreach (var draft in held)
        {
            var dto = await ToDtoAsync(draft, ct);
            result.Add(new HeldDraftDto(
                draft.Id,
                draft.HoldLabel,
                dto.CustomerName,
                dto.Total,
                draft.Lines.Count,
                draft.UpdatedUtc,
                userNames.GetValueOrDefault(draft.UserId, "")));
        }

        return result;
    }
}
