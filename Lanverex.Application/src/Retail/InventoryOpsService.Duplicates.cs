using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

// Out of the build: members that stand twice in InventoryOpsService; the copy built is named beside each.
public sealed partial class InventoryOpsService
{

    // Built: ApplyCountAsync in InventoryOpsService.CountApply.cs (on Domain's PhysicalCountLine.Reconcile, PhysicalCount.MarkApplied and InventoryAdjustment); it returns the CountDto its callers read.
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

    // Built: ExpectedAtCountAsync in InventoryOpsService.CountApply.cs (Domain's PhysicalCountLine has no ExpectedAt).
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

    // Only the ExpectedAtCountAsync above called it.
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

    // Built: ToSerialDtosAsync in InventoryOpsService.SerialsLookups.cs (internal: TraceabilityService calls it).
    // Helpers de dto para serial (proyección eficiente)
    private async Task<List<SerialDto>> ToSerialDtosAsync(IReadOnlyList<SerialItem> items, CancellationToken ct)
    {
        var pids = items.Select(i => i.ProductId).Distinct().ToList();
        var products = (await this._store.ListAsync(
            this._store.Query<Product>().Where(p => pids.Contains(p.Id)).Select(p => new { p.Id, p.Code, p.Name }), ct))
            .ToDictionary(p => p.Id);

        // Every warehouse is read, not only those the items reference; an unknown WarehouseId
        // yields a null name.
        var whs = (await this._store.ListAsync(this._store.Query<Warehouse>(), ct))
            .ToDictionary(w => w.Id, w => w.Name);

        // Resolvemos los nombres de cliente de los ítems vendidos/entregados
        // (no debe mostrarse el ID de customer en crudo).
        var cids = items.Where(i => i.CustomerId is not null).Select(i => i.CustomerId!.Value).Distinct().ToList();
        // Items without a customer are left out, so their CustomerName stays null.
        var customers = (await this._store.ListAsync(
            this._store.Query<Customer>().Where(c => cids.Contains(c.Id)).Select(c => new { c.Id, c.Name }), ct))
            .ToDictionary(c => c.Id, c => c.Name);

        // "Hoy" se resuelve una vez (no por ítem) para calcular el vencimiento consistentemente.
        var today = DateOnly.FromDateTime(this._clock.UtcNow);
        // Missing product, warehouse or customer rows leave the name null instead of throwing. An
        // item expiring today is not expired: only dates strictly before today count.
        return items.Select(i => (SerialDto)i with
        {
            ProductCode = products.TryGetValue(i.ProductId, out var p) ? p.Code : null,
            ProductName = products.TryGetValue(i.ProductId, out p) ? p.Name : null,
            WarehouseName = whs.TryGetValue(i.WarehouseId, out var w) ? w : null,
            CustomerName = i.CustomerId is not null && customers.TryGetValue(i.CustomerId.Value, out var c) ? c : null,
            IsExpired = i.ExpiryDate is not null && i.ExpiryDate.Value < today,
        }).ToList();
    }

    // Built: OpenCountAsync in InventoryOpsService.CountOpen.cs (scope from OpenCountRequest's products, category or whole stock; the count made by StartCountAsync in .CountApply on Domain's PhysicalCount). This one names a PhysicalCount constructor, OpenCountRequest.Notes and EF calls found nowhere.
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

    // Built: ToShortageDtosAsync in InventoryOpsService.TransferLines.cs, with ToShortageDto in .CountApply (Contracts' ShortageDto; Domain's StockShortage has no ProductCode, UnitCost, Source or Note).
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

    // Built: GetLotsAsync in InventoryOpsService.LotsDtos.cs, which the endpoint calls; this one names Lot.Quantity, Lot.OfBundle and StockLevel.LotId, found nowhere.
    public async Task<IReadOnlyList<LotDto>> LotsAsync(Guid? productId, bool includeFinished, bool? bundlesOnly,
        int take, CancellationToken ct)
    {
        var query = db.Query<Lot>();
        if (!includeFinished) query = query.Where(l => l.Quantity > 0);
        if (bundlesOnly is { } ofBundle) query = query.Where(l => l.OfBundle == ofBundle);
        if (productId is { } pid) query = query.Where(l => l.ProductId == pid);
        var lots = await db.ListAsync(query.OrderBy(l => l.ExpiresOn).Take(take), ct);
        var pids = lots.Select(l => l.ProductId).Distinct().ToList();
        var products = (await db.ListAsync(db.Query<Product>()
            .Where(p => pids.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name }), ct))
            .ToDictionary(p => p.Id);
        var lotIds = lots.Select(l => l.Id).ToList();
        // The stock of a lot is summed over every warehouse that holds it.
        var qty = (await db.ListAsync(db.Query<StockLevel>()
            .Where(s => s.LotId != null && lotIds.Contains(s.LotId.Value))
            .GroupBy(s => s.LotId!.Value)
            .Select(g => new { g.Key, Qty = g.Sum(s => s.Quantity) }), ct))
            .ToDictionary(x => x.Key, x => x.Qty);
        // Days to expiry use the local date. Expiring two days after today gives 2, a past date
        // goes negative, and a lot with no expiry gives null.
        var today = DateOnly.FromDateTime(clock.UtcNow.ToLocalTime().DateTime);
        // Lots with zero stock across all levels are dropped unless a product is given. Because
        // Take already ran, fewer than take rows can come back.
        return lots.Where(l => qty.GetValueOrDefault(l.Id) != 0 || productId is not null)
            .Select(l => new LotDto(l.Id, l.ProductId, products.GetValueOrDefault(l.ProductId)?.Code ?? "", products.GetValueOrDefault(l.ProductId)?.Name ?? "",
            l.Number, l.ExpiresOn, qty.GetValueOrDefault(l.Id), l.ExpiresOn is { } e ? e.DayNumber - today.DayNumber : null))
            .ToList();
    }

    // Built: GetLotsAsync in InventoryOpsService.LotsDtos.cs (lots scoped through LotStock, Contracts' LotDto); this one names Lot.AlertsExpiry, InventoryPolicy.IsNearExpiry, Actor.Can and a nine-field LotDto, found nowhere.
    public async Task<IReadOnlyList<LotDto>> GetLotsAsync(
        Actor actor, Guid? productId, bool onlyExpiring, CancellationToken ct = default)
    {
        // Either permission is enough to list lots.
        if (!actor.Can(Permissions.ProductsEdit) && !actor.Can(Permissions.InventoryCounts))
            throw AppException.Forbidden();

        IQueryable<Lot> query = (await scope.ForAsync(actor, ct)).Of(data.Query<Lot>());
        if (productId is { } pid)
            query = query.Where(l => l.ProductId == pid);

        List<Lot> lots = await data.ListAsync(query.OrderBy(l => l.ExpiresOn).Take(500), ct);
        // The expiry filter runs in memory on the 500 lots already fetched. Because they are
        // ordered by ExpiresOn ascending, the lots nearest expiry are the ones kept.
        if (onlyExpiring)
            lots = lots.Where(x => x.AlertsExpiry && InventoryPolicy.IsNearExpiry(x.ExpiresOn)).ToList();
        // Returning early skips the stock, product and warehouse lookups when nothing matched.
        if (lots.Count == 0) return [];

        List<Guid> ids = lots.Select(l => ((Entity)l).Id).ToList();
        List<LotStock> stock = await data.ListAsync(
            data.Query<LotStock>().Where(s => ids.Contains(s.LotId)), ct);
        // The balance is the sum over every warehouse holding the lot. A lot with no stock rows
        // gets 0 from GetValueOrDefault below.
        Dictionary<Guid, decimal> balance = stock.GroupBy(s => s.LotId)
                                                 .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));
        Dictionary<Guid, Product> products = await ProductsAsync(lots.Select(l => l.ProductId).Distinct(), ct);
        Dictionary<Guid, Warehouse> sites = await WarehousesAsync(stock.Select(s => s.WarehouseId).Distinct(), ct);

        return lots.Select(lot =>
        {
            // There is one entry per stock row, in row order. A warehouse missing from the lookup
            // shows as "—".
            var where = stock.Where(s => s.LotId == ((Entity)lot).Id)
                             .Select(s => sites.TryGetValue(s.WarehouseId, out Warehouse? w) ? w.Name : "—")
                             .ToList();
            // If the product cannot be found, its Id text stands in for the name, so a row is
            // never dropped.
            return new LotDto(lot.ProductId,
                               products.TryGetValue(lot.ProductId, out Product? p) ? p.Name : lot.ProductId.ToString(),
                               ((Entity)lot).Id, lot.Number, lot.ExpiresOn,
                               balance.GetValueOrDefault(((Entity)lot).Id), InventoryPolicy.IsNearExpiry(lot.ExpiresOn),
                               lot.AlertsExpiry, where);
        }).ToList();
    }

    // Built: ToDtosAsync in InventoryOpsService.LotsDtos.cs (Contracts' PurchaseOrderDto, with status, email and notes); this one names PurchaseOrder.TotalCost and a Display helper found nowhere.
    private async Task<List<PurchaseOrderDto>> ToDtosAsync(
        IReadOnlyList<PurchaseOrder> orders, CancellationToken ct)
    {
        Dictionary<Guid, Supplier> suppliers = (await data.ListAsync(data.Query<Supplier>(), ct))
                                               .ToDictionary(s => ((Entity)s).Id);
        Dictionary<Guid, string> warehouses = (await data.ListAsync(data.Query<Warehouse>(), ct))
                                              .ToDictionary(w => ((Entity)w).Id, w => w.Name);
        Dictionary<Guid, string> users = await inventory.UserNamesAsync(ct);

        // Unknown supplier or warehouse ids fall back to their Guid text. Lines are emitted in
        // LineNo order whatever order they are stored in.
        return orders.Select(o => new PurchaseOrderDto(
            ((Entity)o).Id, o.Number, o.SupplierId,
            suppliers.TryGetValue(o.SupplierId, out Supplier? s) ? s.Name : o.SupplierId.ToString(),
            warehouses.TryGetValue(o.WarehouseId, out string? w) ? w : o.WarehouseId.ToString(),
            o.TotalCost, o.CreatedUtc, o.UserId, Display(users, o.UserId),
            o.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseOrderLineDto(
                l.LineNo, l.ProductId, l.ProductCode, l.ProductName,
                l.Quantity, l.UnitCost, l.Received,
                l.PresentationId, l.PresentationName, l.Factor)).ToList())).ToList();
    }

    // Built: ToDtosAsync and TransfersAsync in InventoryOpsService.LotsDtos.cs (Contracts' TransferDto); this one names carrier, driver and transport fields StockTransfer lacks.
    private async Task<List<TransferDto>> ToDtosAsync(
        IReadOnlyList<StockTransfer> transfers, CancellationToken ct)
    {
        Dictionary<Guid, string> warehouses = (await data.ListAsync(data.Query<Warehouse>(), ct))
                                              .ToDictionary(w => ((Entity)w).Id, w => w.Name);
        Dictionary<Guid, string> users = await inventory.UserNamesAsync(ct);

        // The lot of every transferred unit, when there was one — for the carta de porte.
        List<Guid> lotIds = transfers.SelectMany(t => t.Lines).Where(l => l.LotId is not null)
                                     .Select(l => l.LotId!.Value).Distinct().ToList();
        // With no lots on any line the query is skipped. Lines whose lot is not found get a null
        // lot number.
        Dictionary<Guid, string> lotNumbers = lotIds.Count == 0 ? []
            : (await data.ListAsync(data.Query<Lot>().Where(l => lotIds.Contains(((Entity)l).Id)), ct))
              .ToDictionary(l => ((Entity)l).Id, l => l.Number);

        // Both warehouse names fall back to the Id text, so a transfer between deleted warehouses
        // still shows.
        return transfers.Select(t => new TransferDto(
            ((Entity)t).Id, t.Number,
            t.FromWarehouseId,
            warehouses.TryGetValue(t.FromWarehouseId, out string? f) ? f : t.FromWarehouseId.ToString(),
            t.ToWarehouseId,
            warehouses.TryGetValue(t.ToWarehouseId, out string? d) ? d : t.ToWarehouseId.ToString(),
            t.Note, t.Status, t.CreatedUtc, t.UserId, Display(users, t.UserId),
            t.ShippedUtc, t.ReceivedUtc,
            t.Lines.OrderBy(l => l.LineNo).Select(l => new TransferLineDto(
                l.LineNo, l.ProductId, l.ProductCode, l.ProductName, l.Quantity,
                l.LotId, l.LotId is { } lid && lotNumbers.TryGetValue(lid, out string? ln) ? ln : null)).ToList(),
            t.TransportDocId, t.TransportDescription, t.CarrierTaxId, t.CarrierName,
            t.DriverTaxId, t.DriverName, t.Plate, t.DestinationName, t.DestinationAddress,
            t.Resends, t.ChangeReason)).ToList();
    }

    // Built: ToCountDtosAsync in InventoryOpsService.CountDtos.cs (Contracts' CountDto, lines by CountLines in .LotsDtos); this one names authorization and reopening fields PhysicalCount lacks.
    private async Task<List<CountDto>> ToDtosAsync(
        IReadOnlyList<PhysicalCount> counts, CancellationToken ct, bool withLines)
    {
        Dictionary<Guid, string> warehouses = (await data.ListAsync(data.Query<Warehouse>(), ct))
                                              .ToDictionary(w => ((Entity)w).Id, w => w.Name);
        Dictionary<Guid, string> users = await inventory.UserNamesAsync(ct);

        // Line totals and match figures come from the count itself, so they stay filled in when
        // withLines is false and the line list is empty.
        return counts.Select(c => new CountDto(
            ((Entity)c).Id, c.Number, c.WarehouseId,
            warehouses.TryGetValue(c.WarehouseId, out string? w) ? w : c.WarehouseId.ToString(),
            c.Status, c.Notes, c.CreatedUtc, c.ClosedUtc,
            c.UserId, Display(users, c.UserId), c.AuthorizedByUserId, Display(users, c.AuthorizedByUserId),
            c.AuthorizedUtc, c.ReopenReason,
            c.Lines.Count, c.CountedLines, c.MatchedLines, c.DivergentLines,
            c.PositiveAdjustment, c.NegativeAdjustment,
            InventoryPolicy.CountNeedsAuthorization(c),
            withLines ? c.Lines.OrderBy(l => l.ProductName).Select(l =>
                    new CountLineDto(l.ProductId, l.ProductCode, l.ProductName, l.Expected, l.Counted,
                                     l.Difference, l.Status, l.Notes, l.CountedUtc, l.UnitCost,
                                     // Legacy counts (no frozen baseline) fall back to the live
                                     // number, which keeps their old behaviour.
                                     l.ExpectedAtCount is { } baseline
                                         ? InventoryPolicy.IsLargeCountDifference(baseline, l.Difference, l.UnitCost)
                                         : InventoryPolicy.IsLargeLine(l)))
                      .ToList()
                : new List<CountLineDto>())).ToList();
    }

    // Built: TransfersAsync in InventoryOpsService.LotsDtos.cs; this one names dispatch, unit and amount fields StockTransfer and its lines lack.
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

    // Nothing calls it; it reads IDataStore.GetBySerialOrDefaultAsync, IDomainLookupService and EmptyDictionaries, found nowhere. Its SerialDto shape is built in ToSerialDtosAsync (InventoryOpsService.SerialsLookups.cs).
    public async Task<SerialDto?> GetSerialAsync(string serial, CancellationToken ct)
    {
        Lanverex.Domain.Inventory.SerialItem? s = await db.GetBySerialOrDefaultAsync<Lanverex.Domain.Inventory.SerialItem>(serial, "Serial", ct);
        if (s is null) return null;
        IDomainLookupService lookup = scope.UnsafeStore.ServiceProvider.GetRequiredService<IDomainLookupService>();
        IReadOnlyDictionary<Guid, Product> prodMap = await lookup.WithIdsAsync<Product>([s.ProductId], ct);
        IReadOnlyDictionary<Guid, Warehouse> whMap = await lookup.WithIdsAsync<Warehouse>([s.WarehouseId], ct);
        // An item with no customer skips the customer query, and the empty map gives a null
        // customer name.
        IReadOnlyDictionary<Guid, Customer> custMap = s.CustomerId is { } cid ? await lookup.WithIdsAsync<Customer>([cid], ct) : EmptyDictionaries.Customer;
        // Today is taken in the business time zone, and a warranty stays active through its last
        // day.
        DateOnly today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, (await business.BusinessAsync(ct)).TimeZoneId));
        // A missing product yields empty code and name rather than null.
        string code  = prodMap.GetValueOrDefault(s.ProductId)?.Code ?? "";
        string name  = prodMap.GetValueOrDefault(s.ProductId)?.Name ?? "";
        return new(s.Id, s.ProductId, code, name, s.Serial, s.Status, whMap.GetValueOrDefault(s.WarehouseId)?.Name, s.SourceDocument, s.SaleNumber, s.CustomerId is { } cust ? custMap.GetValueOrDefault(cust)?.Name : null, s.SoldUtc, s.WarrantyUntil, s.WarrantyUntil is { } wu && wu >= today);
    }
}
