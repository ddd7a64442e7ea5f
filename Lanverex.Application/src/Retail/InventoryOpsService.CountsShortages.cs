using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Ciclo de inventario: conteo físico, faltantes y pedido sugerido.
/// </summary>
public sealed partial class InventoryOpsService
{
    public async Task<IReadOnlyList<CountDto>> GetCountsAsync(
        Actor actor, CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null,
        string? search = null, int take = 200)
    {
        var q = (await _scope.ForAsync(actor, ct)).Of(_store.Query<PhysicalCount>());
        var (fromUtc, toUtc) = await DocumentPeriod.UtcAsync(_clock, _reference, from, to, ct);

        // El abierto es trabajo en curso y se muestra siempre; lo cerrado se
        // acota al período por su fecha de apertura.
        if (fromUtc is { } f) q = q.Where(c => c.Status == PhysicalCountStatus.Open || c.OpenedUtc >= f);
        // The upper bound is exclusive, while the lower bound above is inclusive.
        if (toUtc is { } t) q = q.Where(c => c.Status == PhysicalCountStatus.Open || c.OpenedUtc < t);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = search.Trim();
            // Count and adjustment numbers and warehouse names are matched against the upper-cased
            // term.
            var upper = term.ToUpperInvariant();
            var warehouses = _store.Query<Warehouse>()
                .Where(w => w.Name.Contains(upper)).Select(w => w.Id);
            // Número del conteo, número del ajuste o nombre de la bodega.
            q = q.Where(c => c.Number.Contains(upper) || warehouses.Contains(c.WarehouseId)
                || c.AdjustmentNumber != null && c.AdjustmentNumber.Contains(upper));
        }
        // Newest opened first, limited by DocumentPeriod.Take with 200 as its second argument.
        var counts = await _store.ListAsync(q.OrderByDescending(c => c.OpenedUtc).Take(DocumentPeriod.Take(take, 200)), ct);
        return await ToCountDtosAsync(counts, false, ct);
    }

    /// <summary>
    /// Access is checked against the count's own warehouse, after loading it.
    /// </summary>
    public async Task<CountDto> GetCountAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var count = await RequireCountAsync(id, ct);
        await _scope.RequireWarehouseAsync(actor, count.WarehouseId, ct);
        // One count goes in, so the single element is at index 0.
        return (await ToCountDtosAsync([count], true, ct))[0];
    }

    /// <summary>
    /// Skips the warehouse check. It is used only after a write that already checked access inside
    /// its transaction.
    /// </summary>
    private async Task<CountDto> GetCountAsync(Guid id, CancellationToken ct)
    {
        var count = await RequireCountAsync(id, ct);
        return (await ToCountDtosAsync([count], true, ct))[0];
    }

    private static AppException CountAlreadyOpen() =>
        AppException.Conflict("count.already_open", "Esta bodega ya tiene un conteo abierto. Concílielo o anúlelo primero.");

    public async Task<CountLineDto> ScanCountAsync(Actor actor, Guid id, CountScanRequest r, CancellationToken ct = default)
    {
        actor.Require("inventory.counts");
        var quantity = r.Quantity;

        var productId = r.ProductId;
        if (productId is null)
        {
            // A null code is sent as an empty string, so it ends as product.not_found rather than
            // a null error.
            var product = await _catalog.ResolveCodeAsync(r.Code ?? "", ct)
                ?? throw AppException.NotFound("product.not_found", $"No se encontró «{r.Code}».");
            productId = product.Product.Id;
            // Una caja leída cuenta por sus unidades, no por una sola.
            if (product.Presentation is { } presentation)
                quantity *= presentation.Factor;
            // Un código que trae su propia cantidad manda sobre la escrita.
            if (product.Quantity is { } weighed) quantity = weighed;
        }

        var dto = await _tx.RunAsync(async () =>
        {
            // Serializa los escaneos del mismo conteo.
            await _store.LockIdAsync<PhysicalCount>(id, ct);
            var count = await RequireCountAsync(id, ct);
            // The warehouse is known only once the count is loaded, so access is checked inside
            // the lock.
            await _scope.RequireWarehouseAsync(actor, count.WarehouseId, ct);
            var line = count.Count(productId!.Value, quantity, r.Replace, _clock.UtcNow);
            await _uow.SaveChangesAsync(ct);
            // Expected is computed after saving, for this single line only.
            var expected = (await ExpectedAtCountAsync(count, [line], ct))[line.ProductId];
            return LineDto(line, expected);
        }, ct);
        return dto;
    }

    public async Task<CountDto> CancelCountAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("inventory.counts");
        await _tx.RunAsync(async () =>
        {
            // Que un cierre y la anulación no corran a la vez sobre el conteo.
            await _store.LockIdAsync<PhysicalCount>(id, ct);
            var count = await RequireCountAsync(id, ct);
            await _scope.RequireWarehouseAsync(actor, count.WarehouseId, ct);
            count.Cancel();
            await _uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        return await GetCountAsync(id, ct);
    }

    private static CountLineDto LineDto(PhysicalCountLine l, decimal expected)
    {
        var difference = l.DifferenceAgainst(expected);
        return new CountLineDto(l.ProductId, l.ProductCode, l.ProductName,
            expected, l.Counted, difference, l.UnitCost, l.CountedUtc,
            InventoryPolicy.IsLargeCountDifference(expected, difference, l.UnitCost));
    }

    public async Task<IReadOnlyList<ShortageDto>> GetShortagesAsync(
        Actor actor, bool pendingOnly, CancellationToken ct = default)
    {
        // Verlos es de quien cuenta o ve el inventario; anotarles la
        // resolución, de quien lo gestiona.
        if (!actor.Has("inventory.counts") && !actor.Has("inventory.view"))
            actor.Require("inventory.manage");
        var q = (await _scope.ForAsync(actor, ct)).Of(_store.Query<StockShortage>());
        if (pendingOnly)
            q = q.Where(s => s.Status == StockShortageStatus.Pending);
        // Newest first, at most 500.
        var shortages = await _store.ListAsync(q.OrderByDescending(s => s.OccurredUtc).Take(500), ct);
        return await ToShortageDtosAsync(shortages, ct);
    }

    public async Task<ShortageDto> ResolveShortageAsync(
        Actor actor, Guid id, ResolveShortageRequest r, CancellationToken ct = default)
    {
        actor.Require("inventory.manage");
        // The note is validated before any lock or transaction is taken.
        if (string.IsNullOrWhiteSpace(r.Note))
            throw new AppException(AppErrorKind.Validation, "shortage.note_required", "Escriba qué se hizo con el faltante.");

        await _tx.RunAsync(async () =>
        {
            await _store.LockIdAsync<StockShortage>(id, ct);
            var shortage = await _store.FirstOrDefaultAsync(_store.Query<StockShortage>().Where(s => s.Id == id), ct)
                ?? throw AppException.NotFound("shortage.not_found", "Faltante no encontrado.");
            await _scope.RequireWarehouseAsync(actor, shortage.WarehouseId, ct);
            // Checked after the lock, so a second resolution gets a conflict instead of
            // overwriting the first.
            if (shortage.Status == StockShortageStatus.Resolved)
                throw AppException.Conflict("shortage.resolved", "Este faltante ya está resuelto.");

            shortage.Resolve(actor.UserId, actor.DisplayName, r.Note, _clock.UtcNow);
            // The quantity is written with at most three decimals, so 2.5000 appears as 2.5.
            _audit.Add(new AuditEntry(_clock.UtcNow, "inventory.shortage_resolved", actor.UserId, null,
                actor.Terminal, $"Faltante de {shortage.Quantity:0.###} ({shortage.DocumentNumber}): {shortage.Resolution}"));
            await _uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        // Reloaded without the scope filter; access was already checked inside the transaction.
        var fresh = await _store.ListAsync(_store.Query<StockShortage>().Where(s => s.Id == id), ct);
        return (await ToShortageDtosAsync(fresh, ct))[0];
    }

    // ------------------------------------------------------ sugerencia de pedido

    /// <summary>
    /// Qué pedir de cada producto con mínimo o máximo en la bodega: su
    /// existencia y lo que falta para llegar a su objetivo o cubrir lo vendido
    /// en los últimos 30 días, valorizado al último costo de compra, junto con
    /// el último proveedor que lo surtió.
    /// </summary>
    public async Task<IReadOnlyList<ReorderSuggestionDto>> GetReorderSuggestionsAsync(
        Actor actor, Guid? warehouseId, bool onlyBelowMin, CancellationToken ct = default)
    {
        // With no warehouse given, the actor's default is used, and access to it is still checked.
        var wh = warehouseId ?? await _inventory.DefaultWarehouseForAsync(actor, ct);
        await _scope.RequireWarehouseAsync(actor, wh, ct);
        var policies = await StockPolicyService.ForWarehouseAsync(_store, wh, ct);
        var withPolicy = policies.Keys.ToList();
        // Productos con mínimo o máximo propio o con política en la bodega.
        var products = await _store.ListAsync(_store.Query<Product>()
            .Where(p => p.TrackStock && p.IsActive
                        && (p.MinStock != null || p.MaxStock != null || withPolicy.Contains(p.Id))), ct);
        var ids = products.Select(p => p.Id).ToList();

        var stockRows = await _store.ListAsync(
            _store.Query<StockLevel>().Where(s => s.WarehouseId == wh && ids.Contains(s.ProductId)), ct);
        // At most one stock row per product and warehouse is assumed; a repeated product would
        // make ToDictionary throw.
        var stock = stockRows.ToDictionary(s => s.ProductId, s => s.Quantity);

        // Ventas netas de devoluciones en los últimos 30 días.
        var since = _clock.UtcNow.AddDays(-30);
        var moves = await _store.ListAsync(_store.Query<StockMovement>()
            .Where(m => m.WarehouseId == wh && ids.Contains(m.ProductId) && m.OccurredUtc >= since
                        && (m.Type == MovementType.Sale || m.Type == MovementType.SaleReturn)), ct);
        // The sum is negated, so net sales come out positive. Sales of -10 and a return of +2 give
        // sold = 8.
        var sold = moves.GroupBy(m => m.ProductId).ToDictionary(g => g.Key, g => -g.Sum(m => m.Quantity));

        var site = await _scope.ForAsync(actor, ct);
        // This takes the newest 500 purchase entries in the actor's scope, from any warehouse in
        // it. Because of the descending order, First() per product is the most recent purchase. A
        // product absent from them falls back to its own cost and has no supplier.
        var lastBuy = (await _store.ListAsync(
                site.Of(_store.Query<PurchaseEntry>()).OrderByDescending(p => p.OccurredUtc).Take(500), ct))
            .SelectMany(p => p.Lines.Select(l => new { l.ProductId, p.SupplierName, l.UnitCost }))
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.First());

        var result = new List<ReorderSuggestionDto>();
        foreach (var p in products)
        {
            // A product with no stock row in this warehouse counts as 0.
            var current = stock.GetValueOrDefault(p.Id);
            // Sin mínimo ni máximo vigentes, el producto no entra en la sugerencia.
            var (min, max) = StockPolicy.Effective(p, policies.GetValueOrDefault(p.Id));
            if (min is null && max is null) continue;

            // Con onlyBelowMin sólo entra lo que está en o bajo su mínimo.
            if (onlyBelowMin && (min is not { } low || current > low)) continue;

            var target = StockPolicy.Target(min, max);
            var sold30 = Math.Max(0m, sold.GetValueOrDefault(p.Id));
            // With target 50, stock 20 and 40 sold, the result is max(30, 20) = 30. With stock 60
            // it goes negative and is clamped to 0 below.
            var suggested = Math.Max(target - current, sold30 - current);
            // Rounding happens before the clamp, so 2.3 becomes 3 for products sold only in whole
            // units.
            if (!p.AllowsFraction) suggested = Math.Ceiling(suggested);

            var last = lastBuy.GetValueOrDefault(p.Id);
            result.Add(new ReorderSuggestionDto(p.Id, p.Code, p.Name, p.Unit, current, min, max,
                sold30, Math.Max(0m, suggested),
                last?.UnitCost is > 0m ? last.UnitCost : p.Cost, last?.SupplierName));
        }
        // Primero lo que está en o bajo el mínimo, y dentro de cada grupo por nombre.
        return [.. result.OrderByDescending(r => r.Min is { } m && r.Stock <= m).ThenBy(r => r.Name)];
    }
}
