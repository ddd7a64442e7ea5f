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
            // Count and adjustment numbers are matched against the upper-cased term; warehouse
            // names are matched against the trimmed term as typed.
            var upper = term.ToUpperInvariant();
            var warehouses = _store.Query<Warehouse>()
                .Where(w => w.Name.Contains(term)).Select(w => w.Id);
            // Número del conteo, número del ajuste o nombre de la bodega.
            q = q.Where(c => c.Number.Contains(upper) || warehouses.Contains(c.WarehouseId)
                || c.AdjustmentNumber != null && c.AdjustmentNumber.Contains(upper));
        }
        // Newest opened first, limited by DocumentPeriod.Take with 200 as its second argument.
        var counts = await _store.ListAsync(q.OrderByDescending(c => c.OpenedUtc).Take(DocumentPeriod.Take(take, 200)), ct);
        return await ToDtosAsync(counts, ct);
    }

    /// <summary>
    /// Access is checked against the count's own warehouse, after loading it.
    /// </summary>
    public async Task<CountDto> GetCountAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var count = await RequireCountAsync(id, ct);
        await _scope.RequireWarehouseAsync(actor, count.WarehouseId, ct);
        // One count goes in, so the single element is at index 0.
        return (await ToDtosAsync([count], ct, withLines: true))[0];
    }

    /// <summary>
    /// Skips the warehouse check. It is used only after a write that already checked access inside
    /// its transaction.
    /// </summary>
    private async Task<CountDto> GetCountAsync(Guid id, CancellationToken ct)
    {
        var count = await RequireCountAsync(id, ct);
        return (await ToDtosAsync([count], ct, withLines: true))[0];
    }

    public async Task<CountDto> OpenCountAsync(Actor actor, OpenCountRequest r, CancellationToken ct = default)
    {
        actor.Require("inventory.counts");
        await _scope.RequireWarehouseAsync(actor, r.WarehouseId, ct);
        var id = await _tx.RunAsync(async () =>
        {
            // Una bodega tiene a lo sumo un conteo abierto; se verifica bajo
            // bloqueo para que dos cajeros no abran el suyo a la vez.
            await _store.LockAsync<Warehouse, PhysicalCount>(r.WarehouseId, c => c.WarehouseId, ct);
            // The lock taken just above keeps another open count from being inserted between this
            // check and the insert below.
            var abierto = await _store.Query<PhysicalCount>()
                .Where(c => c.WarehouseId == r.WarehouseId && c.Status == PhysicalCountStatus.Open)
                .Select(c => c.Number).FirstOrDefaultAsync(ct);
            if (abierto is not null)
                throw CountAlreadyOpen();

            var openedUtc = _clock.UtcNow;
            // Numbers are sequential per year across all counts. With 41 numbers already starting
            // with CON and the year, the new count gets sequence 42. It is computed inside the
            // transaction, after the warehouse lock.
            var number = Seq("CON", openedUtc.Year,
                await _store.Query<PhysicalCount>().CountAsync(c => c.Number.StartsWith("CON" + openedUtc.Year), ct) + 1);
            var count = new PhysicalCount(Guid.NewGuid(), number, r.WarehouseId, actor.UserId, actor.DisplayName, openedUtc, r.Notes);
            await _store.AddAsync(count, ct);
            await _uow.SaveChangesAsync(ct);
            return count.Id;
        }, ct);
        return await GetCountAsync(id, ct);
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

    /// <summary>
    /// Cierra el conteo aplicando las diferencias contadas como ajuste de
    /// inventario. <paramref name="authorizationId"/> es la autorización con
    /// que se confirma el ajuste cuando éste la requiere.
    /// </summary>
    public async Task<CountDto> ApplyCountAsync(
        Actor actor, Guid id, Guid? authorizationId = null, CancellationToken ct = default)
    {
        actor.Require("inventory.counts");
        await _tx.RunAsync(async () =>
        {
            // Que no corra a la vez con otro cierre sobre el mismo conteo.
            await _store.LockIdAsync<PhysicalCount>(id, ct);
            var count = await RequireCountAsync(id, ct);
            await _scope.RequireWarehouseAsync(actor, count.WarehouseId, ct);
            // Checked after the lock, so a second close waits and then sees the first close's
            // result.
            if (count.Status != PhysicalCountStatus.Open)
                throw AppException.Conflict("count.closed", "Este conteo ya fue cerrado o anulado.");
            if (count.Lines.Count == 0)
                throw new AppException(AppErrorKind.Validation, "count.empty", "No se contó nada: escanee al menos un producto.");

            var policy = await _inventory.LoadPolicyAsync(actor, ct);
            var date = await _reference.TodayAsync(ct);
            var supplier = await _inventory.ShrinkageSupplierAsync(actor, ct);
            var expected = await ExpectedAtCountAsync(count, count.Lines, ct);
            var plan = count.PlanAdjustment(expected, actor.Permissions.Contains("inventory.approve"), policy.CountTolerancePercent);
            // The supplied authorization goes through the gate before anything is posted.
            var authorization = await _inventory.GateAdjustmentAsync(actor, id, plan.Needs, plan.HighestCost, plan.Shortfall, authorizationId, ct);

            // One instant is captured and recorded as the count's applied time.
            var at = _clock.UtcNow;
            await _inventory.PostAdjustmentAsync(
                actor, count.WarehouseId, date, plan.Surpluses,
                supplier.Id, supplier.Name, "VENCIDO", supplier.Returnable,
                _clock.UtcNow, "Auto-ajuste", id, plan.Reviewed, plan.Closes, 0, s =>
                {
                    // The count keeps the adjustment's id and number, which is how
                    // MovesSinceOpenAsync later recognises its movements.
                    count.Applied(s.Id!.Value, at, authorization, s.Number);

                    var missingQty = plan.Shortfalls.Sum(x => x.Quantity);
                    if (missingQty > 0m && plan.Reviewed.Count < plan.Surpluses.Count + plan.Shortfalls.Count)
                        s.Loss("VENCIDO", missingQty, _clock.UtcNow, "vencido", s.Number,
                            reviewed: true, surplus: false, reverse: false,
                            supplierId: supplier.Id, supplierName: supplier.Name, returnable: supplier.Returnable);

                    var overageQty = plan.Overages.Sum(x => x.Quantity);
                    if (overageQty > 0m && plan.Reviewed.Count < plan.Surpluses.Count + plan.Shortfalls.Count)
                        s.Gain("adjust", overageQty, _clock.UtcNow, "vencido", s.Number, reviewed: true,
                            supplierId: supplier.Id, supplierName: supplier.Name, returnable: supplier.Returnable);
                }, isCount: true, pendingReversal: plan.Vigilan);
            await _uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        return await GetCountAsync(id, ct);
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

    /// <summary>
    /// La cantidad que debía haber de cada producto contado en el momento en
    /// que se contó, según los movimientos ocurridos desde que se abrió el
    /// conteo hasta el último escaneo.
    /// </summary>
    private async Task<Dictionary<Guid, decimal>> ExpectedAtCountAsync(
        PhysicalCount count, IReadOnlyCollection<PhysicalCountLine> lines, CancellationToken ct)
    {
        // Only scanned lines set the window. It ends at the latest scan. If nothing was scanned,
        // no query runs, and every line gets ExpectedAt over an empty move list.
        var counted = lines.Where(l => l.CountedUtc is not null).ToList();
        var moves = counted.Count == 0
            ? []
            : await MovesSinceOpenAsync(count, [.. counted.Select(l => l.ProductId)], counted.Max(l => l.CountedUtc!.Value), ct);
        // ToDictionary throws on a repeated key, so a count must hold at most one line per
        // product.
        return lines.ToDictionary(l => l.ProductId, l => l.ExpectedAt(moves));
    }

    /// <summary>
    /// Movimientos ocurridos después de abrir el conteo y no posteriores a
    /// <paramref name="until"/> que no son el propio resultado del conteo.
    /// </summary>
    private async Task<List<(Guid ProductId, DateTime OccurredUtc, decimal Quantity)>> MovesSinceOpenAsync(
        PhysicalCount count, List<Guid> productIds, DateTime until, CancellationToken ct)
    {
        // Both ends of the window are inclusive, from the opening instant to the last scan.
        var rows = await _store.ListAsync<StockMovement>(
            _store.Query<StockMovement>()
                .Where(m => m.WarehouseId == count.WarehouseId && productIds.Contains(m.ProductId)
                            && m.OccurredUtc >= count.OpenedUtc && m.OccurredUtc <= until), ct);
        // This count's own adjustment movements are dropped, so expected quantities read after
        // closing don't include the adjustment they produced.
        return [.. rows
            .Where(m => m.Type != StockMovementType.CountAdjust
                        || m.DocumentNumber != count.Number)
            .Select(m => (m.ProductId, m.OccurredUtc, m.Quantity))];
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
        return await ShortageDtosAsync(shortages, ct);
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
        return (await ShortageDtosAsync(fresh, ct))[0];
    }

    private async Task<List<ShortageDto>> ShortageDtosAsync(IReadOnlyList<StockShortage> shortages, CancellationToken ct)
    {
        // An empty list returns before any warehouse or product query runs.
        if (shortages.Count == 0) return [];
        // A warehouse or product missing from these lookups shows as an empty string.
        var warehouses = (await _store.ListAsync(_store.Query<Warehouse>(), ct)).ToDictionary(w => w.Id, w => w.Name);
        var productIds = shortages.Select(s => s.ProductId).Distinct().ToList();
        var units = (await _store.ListAsync(_store.Query<Product>().Where(p => productIds.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id, p => p.Unit);
        return [.. shortages.Select(s => new ShortageDto(s.Id, warehouses.GetValueOrDefault(s.WarehouseId, ""),
            s.ProductId, s.ProductCode, s.ProductName, units.GetValueOrDefault(s.ProductId, ""),
            s.UnitCost, s.Quantity, s.OccurredUtc, s.DocumentNumber, s.Source, s.Note, s.Status,
            s.ResolvedByName, s.ResolvedUtc, s.Resolution))];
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
                        && (m.Type == StockMovementType.Sale || m.Type == StockMovementType.SaleReturn)), ct);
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
