/*
 * Records stock movements and answers stock queries for the inventory service. RecordAsync checks
 * a product movement, updates or creates the per-warehouse StockLevel, draws down lots, moves
 * serials, writes a StockMovement, saves, and then trims the product's kardex. GetStockAsync and
 * GetStockSummaryAsync build on the same StockRowsAsync query, so the grid and its summary see the
 * same site-filtered rows. GetStockMatrixAsync lays products against warehouses.
 * RegisterAdjustmentAsync and PostAdjustmentAsync persist adjustment documents, and GetKardexAsync
 * replays movements into running balances. UserNamesAsync supplies the user-name lookup that the
 * adjustment and kardex results need.
 */
using Lanverex.Application.Abstractions;

namespace Lanverex.Application.Retail;

// Out of the build: members that stand twice in InventoryService; the copy built is named beside each.
public sealed partial class InventoryService
{
    // Built: InventoryService.Search.cs (Domain's Users.User carries DisplayName).
    internal async Task<Dictionary<Guid, string>> UserNamesAsync(CancellationToken ct)
    {
        // Loads every Domain.Identity.User and maps its Id to its Name; ToDictionary throws if two
        // users share an Id.
        var users = await data.ListAsync(data.Query<Domain.Identity.User>(), ct);
        return users.ToDictionary(u => u.Id, u => u.Name);
    }

    // Built: MoveAsync in InventoryService.Moves.cs (the one on Domain's StockLevel, StockMovement.Record and
    // CostLayer); RecordAsync keeps this signature, the one its callers use, and hands on to it.
    public async Task<StockResult> RecordAsync(
        Product product, Guid warehouseId, MovementType type, decimal signedQuantity,
        decimal? entryCost, string? documentNumber, Guid? documentId, string? reason,
        Guid userId, CancellationToken ct, StockOptions? options = null)
    {
        // The inactive, service and zero-quantity checks all run before any lookup or write, so a
        // rejected call leaves nothing staged.
        if (!product.IsActive)
            throw new AppException(AppErrorKind.Validation, "product.inactive", product.Name + " está inactivo.");
        if (product.IsService)
            throw new AppException(AppErrorKind.Validation, "product.service_no_stock", product.Name + " es un servicio: no maneja stock.");
        if (signedQuantity == 0)
            throw new AppException(AppErrorKind.Validation, "inventory.zero_quantity", "La cantidad del movimiento no puede ser 0.");

        // Un producto unitario solo entra/sale unidad por unidad, identificada por su serie.
        var incoming = IsIncoming(type);
        // A unit-based product accepts only +1 or -1. For example, a signedQuantity of -2 fails
        // here with serial.single_unit.
        if (product.IsUnitBased && Math.Abs(signedQuantity) != 1)
            throw new AppException(AppErrorKind.Validation, "serial.single_unit",
                product.Name + " es serializado: el movimiento es una unidad por serie.");

        // Null options are replaced by a default StockOptions, so the later reads of Avco, LotId,
        // Serials, Serial and RegisterId need no null checks.
        var options0 = options ?? new StockOptions();
        var level = await data.FirstOrDefaultAsync(
            data.Query<StockLevel>().Where(s => s.ProductId == product.Id && s.WarehouseId == warehouseId), ct);
        // The first movement for a product and warehouse pair creates its level; the level is
        // persisted by the SaveChangesAsync further down, together with the movement.
        if (level is null)
        {
            level = new StockLevel(product.Id, warehouseId);
            data.Add(level);
        }

        // The balance is taken before the quantity is applied, so the movement row and the result
        // can carry both the before and the after quantities.
        var before = level.Quantity;
        var now = clock.UtcNow;
        if (incoming)
        {
            level.ApplyPositive(signedQuantity, entryCost, now);
            // The level's average cost and the product's reference cost are overridden only for
            // AdjustmentIn with an Avco option; other incoming types pass just entryCost to
            // ApplyPositive.
            if (type == MovementType.AdjustmentIn && options0.Avco is { } avco)
            {
                level.SetAverageCost(avco);
                product.RecordReferenceCost(avco);
            }
        }
        else
        {
            // The limit passed on is null under Free, Quantity + MaxNegative under AllowAndRecord,
            // and Quantity otherwise. For example, Quantity 3 and MaxNegative 5 under
            // AllowAndRecord give 8. ApplyNegative gets the positive amount (-signedQuantity), and
            // a positive shortfall is recorded as a shortage.
            var available = InventoryPolicy.NegativeStock == NegativeStockMode.Free
                ? (decimal?)null
                : level.Quantity + (InventoryPolicy.NegativeStock == NegativeStockMode.AllowAndRecord ? level.MaxNegative : 0m);
            var shortfall = level.ApplyNegative(-signedQuantity, available);
            if (shortfall > 0) RecordShortage(product, level, shortfall, type, documentNumber, documentId, now, userId);
        }

        // For outgoing lot-controlled products, AllocateLotsAsync yields (lotId, quantity) picks.
        // Each pick lowers that lot's balance and writes a negative LotMovement, whose document
        // number falls back to the movement type name.
        if (!incoming && product.ControlsLots)
        {
            var quantity = -signedQuantity;
            var picks = await AllocateLotsAsync(product, warehouseId, quantity,
                options0.LotId, ct);
            foreach (var (lotId, q) in picks)
            {
                // A pick with a lot id must match an existing Lot or the call fails with
                // lot.not_found; a pick with a null id uses the lot returned by NoLotAsync.
                var lot = lotId is not null
                    ? await data.FirstOrDefaultAsync(data.Query<Lot>().Where(l => l.Id == lotId), ct)
                      ?? throw AppException.NotFound("lot.not_found", "Lote no encontrado.")
                    : await NoLotAsync(product, ct);
                await ApplyLotAsync(lot.Id, warehouseId, -q, ct);
                data.Add(new LotMovement(lot.Id, warehouseId, type, -q, documentNumber ?? type.ToString(), documentId, now, userId));
            }
        }

        // Incoming serial-tracked stock requires options.Serials. Outgoing stock uses the single
        // options.Serial, or an empty list for a SaleNote; any other outgoing type without a
        // serial throws serial.required.
        if (product.TracksSerials)
        {
            var entering = IsIncoming(type);
            var list = entering
                ? (options0.Serials ?? throw new AppException(AppErrorKind.Validation, "serial.required",
                                          product.Name + " requiere su número de serie.")).ToList()
                : (options0.Serial is not null
                    ? new List<string> { options0.Serial }
                    : (type == MovementType.SaleNote ? new List<string>() : throw new AppException(AppErrorKind.Validation,
                        "serial.required", product.Name + ": indique la serie a vender.")));
            if (!entering)
            {
                // The serial count must equal the absolute quantity. For example, -1 with one
                // Serial passes; a SaleNote with no serial also passes, since the empty list is
                // accepted for that type.
                var units = (int)Math.Abs(signedQuantity);
                if (list.Count != units && !(type == MovementType.SaleNote && list.Count == 0))
                    throw new AppException(AppErrorKind.Validation, "serial.count_mismatch",
                        $"Se indicaron {list.Count} series para {units} unidades de {product.Name}.");
                await ExitSerialsAsync(product, warehouseId, list, type, options0, ct);
            }
            else await EnterSerialsAsync(product, warehouseId, list, type, documentNumber ?? type.ToString(), ct);
        }

        // El saldo total del producto es la raíz única de la concurrencia: dos ventas al
        // mismo tiempo compiten por su fila y la segunda reintenta.
        product.BumpVersion();
        // The movement stores the before balance, the signed quantity and the level's after
        // balance, plus RegisterId from the options. It is added before the single
        // SaveChangesAsync that commits the level, lot and serial changes with it.
        await data.AddAsync(new StockMovement(
            product.Id, warehouseId, type, before, signedQuantity, level.Quantity,
            documentNumber, documentId, reason, entryCost, userId, now, options0.RegisterId), ct);
        await uow.SaveChangesAsync(ct);

        // El kardex se limita a 2.000 movimientos por producto: si queda con más,
        // se borran los más antiguos.
        var total = await data.CountAsync(data.Query<StockMovement>().Where(m => m.ProductId == product.Id), ct);
        // The count is taken after the save. With a limit of 2,000, a product that reaches 2,003
        // movements has its 3 oldest deleted, ordered by Date and then Id; this delete runs as its
        // own statement, separate from the save.
        if (total > KardexMaxEntries)
            await data.ExecuteDeleteAsync(
                data.Query<StockMovement>().Where(m => m.ProductId == product.Id)
                    .OrderBy(m => m.Date).ThenBy(m => m.Id).Take(total - KardexMaxEntries), ct);

        // The result reports the product's balance in that warehouse before and after this
        // movement.
        return new StockResult(product.Id, warehouseId, before, level.Quantity);
    }

    // Built instead: ListStockAsync (InventoryService.ListStock.cs) over SearchAsync (.Search), GetStockSummaryAsync (.StockSummary),
    // StockMatrixAsync (.StockMatrix): the shapes of Contracts' StockDto, StockSummaryDto and StockMatrixDto.
    // ---- Consulta ----

    public async Task<PagedResult<StockDto>> GetStockAsync(
        Actor actor, string? search, bool onlyWithStock, int skip, int take,
        CancellationToken ct = default, Guid? warehouseId = null)
    {
        // The total is counted on the filtered query before paging, so it covers every match. Only
        // the page is ordered by product name and cut with Skip/Take.
        var rows = await StockRowsAsync(actor, search, warehouseId, ct);
        var withStock = onlyWithStock ? rows.Where(r => r.Level.Quantity != 0) : rows;

        var total = await data.CountAsync(withStock, ct);
        var page = await data.ListAsync(withStock.OrderBy(r => r.Product.Name).Skip(skip).Take(take), ct);

        // A row without a warehouse gets the fixed label "Bodega no disponible" instead of a name.
        return new PagedResult<StockDto>(
            page.Select(r => new StockDto(
                r.Level.ProductId, r.Product.Name, r.Product.Kind,
                r.Warehouse?.Name ?? "Bodega no disponible", r.Level.Quantity,
                r.Product.Unit, r.Product.MinStock, r.Level.WarehouseId)).ToList(),
            total, take);
    }

    /// <summary>Resumen del inventario visible: cuántos productos hay, cuánto vale lo que
    /// hay en existencia y cuántos están bajo el mínimo. El valor es unidades ×
    /// costo promedio.</summary>
    public async Task<StockSummaryDto> GetStockSummaryAsync(
        Actor actor, Guid? warehouseId = null, CancellationToken ct = default)
    {
        var rows = await StockRowsAsync(actor, null, warehouseId, ct);
        // Each row is one product and warehouse pair, so productCount counts pairs with nonzero
        // stock, and a product held in two warehouses counts twice. A row is below minimum only
        // when MinStock > 0 and the quantity is under it.
        var withStock = rows.Where(r => r.Level.Quantity != 0);
        var productCount = await data.CountAsync(withStock, ct);
        var onHand = await data.ListAsync(withStock.Select(r => r.Level.Quantity), ct);
        var below = await data.CountAsync(withStock.Where(r => r.Product.MinStock > 0
                                                               && r.Level.Quantity < r.Product.MinStock), ct);
        // The value is summed in memory over all rows. Zero-quantity rows add nothing; for
        // example, 4 units at an average cost of 2.50 add 10.
        var totalValue = rows.ToList().Sum(r => r.Level.Quantity * r.Level.AverageCost);
        return new StockSummaryDto(productCount, onHand.Sum(), below, totalValue);
    }

    /// <summary>Filas de existencia visibles para el actor: hay que cruzar con los sitios
    /// del actor. Misma regla para la grilla y su resumen: nadie ve existencia de una sede
    /// que no le corresponde.</summary>
    private async Task<IQueryable<StockRow>> StockRowsAsync(
        Actor actor, string? search, Guid? warehouseId, CancellationToken ct)
    {
        // site holds the warehouse ids the actor may reach, taking the admin flag into account.
        // Putting it in the where clause is what makes the grid and the summary share the same
        // visibility.
        var site = await IdentityAuthorization.SitesAsync(
            data.Query<Warehouse>(), sites.AllowedTargets, actor.UserId, actor.IsAdmin, ct);

        var hasSearch = !string.IsNullOrWhiteSpace(search);
        // With a search, term is matched as a substring of the lower-cased name, SKU, barcode and
        // brand. Barcode and brand are null-checked first because they are optional.
        var term = hasSearch ? RowCodec.CasePattern(search) : null;
        return from level in data.Query<StockLevel>()
               join product in data.Query<Product>() on level.ProductId equals product.Id
               join warehouse in data.Query<Warehouse>() on level.WarehouseId equals warehouse.Id
               where site.Contains(level.WarehouseId)
                     && (warehouseId == null || level.WarehouseId == warehouseId)
                     && (!hasSearch
                         || product.Name.ToLower().Contains(term!) || product.Sku.ToLower().Contains(term!)
                         || (product.Barcode != null && product.Barcode.ToLower().Contains(term!))
                         || (product.BrandName != null && product.BrandName.ToLower().Contains(term!)))
               select new StockRow(level, product, warehouse as Warehouse);
    }

    /// <summary>La grilla producto x bodega, paginada.</summary>
    public async Task<StockMatrixDto> GetStockMatrixAsync(
        Actor actor, string? search, Guid? categoryId, Guid? branchId, bool onlyWithStock,
        int skip, int take, CancellationToken ct = default)
    {
        // Columns are the active warehouses in the actor's sites, narrowed by branchId when one is
        // given. Warehouses whose branch is not in the active-branch dictionary are then dropped.
        var site = await StockSitesAsync(actor, ct);
        var warehouses = await data.ListAsync(site.Of(data.Query<Warehouse>())
            .Where(w => w.IsActive), ct);
        if (branchId is not null) warehouses = warehouses.Where(w => w.BranchId == branchId).ToList();
        var branches = (await data.ListAsync(data.Query<Branch>().Where(b => b.IsActive), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        warehouses = warehouses.Where(w => branches.ContainsKey(w.BranchId)).ToList();

        // Inactive products and the Service kind are excluded. Unlike the stock grid's search,
        // this search does not look at the brand name.
        var productsQ = data.Query<Product>().Where(p => p.IsActive && p.Kind != ProductKind.Service);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = RowCodec.CasePattern(search);
            productsQ = productsQ.Where(p => p.Name.ToLower().Contains(term)
                || p.Sku.ToLower().Contains(term) || (p.Barcode != null && p.Barcode.ToLower().Contains(term)));
        }
        if (categoryId is not null) productsQ = productsQ.Where(p => p.CategoryId == categoryId);

        // Levels are loaded for active products in the chosen warehouses and nested as product →
        // warehouse → quantity for the cell lookup.
        var levelsQ = data.Query<StockLevel>().Where(l =>
            data.Query<Product>().Where(p => p.IsActive).Select(p => p.Id).Contains(l.ProductId)
            && warehouses.Select(w => w.Id).Contains(l.WarehouseId));
        var levels = await data.ListAsync(levelsQ, ct);
        var byProduct = levels.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(l => l.WarehouseId, l => l.Quantity));

        // onlyWithStock keeps products that have any level row in the chosen warehouses, even when
        // its quantity is zero.
        if (onlyWithStock)
        {
            var ids = byProduct.Keys.ToHashSet();
            productsQ = productsQ.Where(p => ids.Contains(p.Id));
        }
        var total = await data.CountAsync(productsQ, ct);
        var products = await data.ListAsync(productsQ.OrderBy(p => p.Name).Skip(skip).Take(take), ct);

        // Columns are ordered by branch name, with each branch's default warehouse first. Every
        // row's cells use the same ordering so that cell i lines up with column i, and a missing
        // level shows as 0.
        return new StockMatrixDto(
            warehouses.OrderBy(w => branches.GetValueOrDefault(w.BranchId)).ThenByDescending(w => w.IsDefault)
                .Select(w => new StockMatrixWarehouseDto(w.Id, w.Name, w.BranchId,
                    branches.GetValueOrDefault(w.BranchId, ""))).ToList(),
            products.Select(p => new StockMatrixRowDto(p.Id, p.Sku, p.Name, p.Description, p.Unit,
                [.. warehouses.OrderBy(w => branches.GetValueOrDefault(w.BranchId))
                    .ThenByDescending(w => w.IsDefault)
                    .Select(w => byProduct.TryGetValue(p.Id, out var m) && m.TryGetValue(w.Id, out var q) ? q : 0m)])).ToList(),
            total, take);
    }

    // Built: ApplyAdjustmentAsync (InventoryService.ApplyAdjustment.cs), on Domain's InventoryAdjustment and RecordAsync; RegisterAdjustmentAsync hands on to it.
    public async Task<AdjustmentDto> RegisterAdjustmentAsync(
        Actor actor, FullAdjustmentRequest request, CancellationToken ct = default)
    {
        // An adjustment with no lines is rejected before any product is loaded.
        if (request.Lines.Count == 0)
            throw new AppException(AppErrorKind.Validation, "adjustment.empty", "El ajuste debe incluir líneas.");

        // An actor without a UserId is recorded as Guid.Empty on the lines' movements and on the
        // document.
        var userId = actor.UserId ?? Guid.Empty;
        var products = new Dictionary<Guid, Domain.Catalog.Product>();
        foreach (var line in request.Lines)
        {
            var product = await RequireProductAsync(line.ProductId, ct);
            // The negative-sale permission is checked once per distinct product:
            // NegativeSaleMode.Allow maps to the Allow action and any other mode to Block. The
            // category check runs on every line.
            if (!products.ContainsKey(product.Id))
            {
                var allow = product.NegativeSaleMode == NegativeSaleMode.Allow
                    ? ProductNegativeAction.Allow
                    : ProductNegativeAction.Block;
                await actor.EnforceProductActionAsync(allow, product.Id, data.Query<ProductAccess>(), ct);
            }
            actor.EnforceCategory(product.CategoryId);
            products[product.Id] = product;
        }

        // The document number is drawn from the company's "ADJ" sequence before any line is
        // processed.
        var number = await data.NextNumberAsync(await reference.CompanyIdAsync(ct), "ADJ", ct);
        var lines = new List<InventoryAdjustmentLine>();
        var counter = 0;
        var now = clock.UtcNow;

        // Agrupa por producto y almacén para procesar cada uno una sola vez.
        var groups = request.Lines
            .Select((input, index) => new { input, product = products[input.ProductId] })
            .GroupBy(x => new { Product = x.product, x.input.WarehouseId });

        // Lines are grouped by product and warehouse. Keys compare equal because every line of a
        // product takes the same instance from the products dictionary.
        foreach (var group in groups)
        {
            // product here is the group key, carrying both the Product and the WarehouseId.
            var product = group.Key;
            var context = await LocateAsync(product.Product.Id, group.Key.WarehouseId, ct);
            var stock = context.Stock;

            foreach (var item in group)
            {
                // Missing serials become an empty list. An outgoing line (negative delta) for a
                // serial-tracked product must list its serials.
                var serials = item.input.Serials ?? new List<string>();
                if (product.Product.TracksSerials && serials.Count == 0 && item.input.QuantityDelta < 0)
                    throw new AppException(AppErrorKind.Validation, "serial.required",
                        $"{product.Product.Name} exige indicar los seriales de la salida.");

                // LineNo counts across all groups in group order, not input order. For example,
                // lines A, B, A in one warehouse give A the numbers 1 and 2, and B the number 3.
                lines.Add(new InventoryAdjustmentLine
                {
                    AdjustmentId = Guid.Empty, // se completa al guardar el encabezado
                    LineNo = ++counter,
                    ProductId = product.Product.Id,
                    QuantityDelta = item.input.QuantityDelta,
                    UnitCost = Money.Round(product.Product.Cost)
                });

                await stock.AdjustLevelAsync(context.Warehouse.Id, product.Product.Id,
                    item.input.QuantityDelta, Money.Round(product.Product.Cost), now, ct);

                // Each serial is upserted as present when the delta is positive and as gone
                // otherwise; serials on a product that does not track them throw
                // serial.unsupported.
                if (product.Product.TracksSerials)
                    foreach (var serial in serials)
                        await stock.UpsertSerialAsync(context.Warehouse.Id, product.Product.Id, serial, item.input.QuantityDelta > 0, userId, now, ct);
                else if (serials.Count > 0)
                    throw new AppException(AppErrorKind.Validation, "serial.unsupported", $"{product.Product.Name} no usa seriales.");

                // A lot is touched only when the product tracks lots and the trimmed lot code is
                // non-empty.
                if (product.Product.TracksLots && item.input.LotCode?.Trim() is { Length: > 0 } lotCode)
                    await stock.ApplyLotAsync(context.Warehouse.Id, product.Product.Id, lotCode, item.input.LotExpiresOn,
                        item.input.QuantityDelta, Money.Round(product.Product.Cost), now, ct);
            }

            // Each group writes one movement carrying the summed delta. For example, lines of +5
            // and -2 post +3 at the product's rounded cost.
            await stock.AppendMovementAsync(new InventoryMovement
            {
                CompanyId = await reference.CompanyIdAsync(ct),
                BranchId = context.Warehouse.BranchId,
                WarehouseId = context.Warehouse.Id,
                ProductId = product.Product.Id,
                OccurredUtc = now,
                Type = Lanverex.Domain.Inventory.MovementType.Adjustment,
                Quantity = group.Sum(x => x.input.QuantityDelta),
                UnitCost = Money.Round(product.Product.Cost),
                ReferenceType = "Adjustment",
                ReferenceId = Guid.Empty,
                UserId = userId
            }, ct);

            // The alert check runs after the whole group has been applied and uses the resulting
            // on-hand quantity; when an alert is needed, a stock-alert job is queued for that
            // warehouse and product.
            if (stock.NeedsStockAlert(product.Product, await stock.OnHandAsync(context.Warehouse.Id, product.Product.Id, now, ct)))
                await data.EnqueueAsync(actor.AccountId, "stock-alert", new StockAlertPayload(context.Warehouse.Id, product.Product.Id), null, ct);
        }

        // The header is built only after every group has succeeded, and it takes the collected
        // lines; it is persisted by the SaveAsync below.
        var adjustment = new Domain.Inventory.InventoryAdjustment
        {
            CompanyId = await reference.CompanyIdAsync(ct),
            Number = number,
            OccurredUtc = now,
            Reason = request.Cause.ToAdjustmentReason(),
            Notes = request.Notes?.Trim(),
            UserId = userId,
            Lines = lines
        };
        data.Add(adjustment);
        await data.SaveAsync(ct);

        // User names are loaded so the returned DTO can show who registered the adjustment.
        var users = await UserNamesAsync(ct);
        return ToDto(adjustment, users);
    }

    // Built: KardexAsync (InventoryService.LotAllocation.cs), on Domain's StockMovement.
    /// <para>Kárdex de un producto, cada movimiento con el saldo después.</para>
    public async Task<IReadOnlyList<KardexEntryDto>> GetKardexAsync(
        Actor actor, Guid productId, int take, CancellationToken ct = default)
    {
        // The product must exist before its movements are read. take is clamped to between 10 and
        // 2,000, so 5 becomes 10 and 5,000 becomes 2,000.
        await RequireProductAsync(productId, ct);
        var scope = await sites.ForAsync(actor, ct);
        var rows = await data.ListAsync(scope.Of(data.Query<InventoryMovement>())
            .Where(m => m.ProductId == productId)
            .OrderByDescending(m => m.OccurredUtc)
            .Take(Math.Clamp(take, 10, 2000)), ct);
        // El ordenamiento de toma es descendente y la lista se devuelve al revés: de más antiguo a
        // más reciente es como lleva luego el saldo acumulado.
        rows.Reverse();

        var users = await UserNamesAsync(ct);
        var warehouses = await WarehouseLabelsAsync(
            rows.Select(m => m.WarehouseId).Distinct().ToList(), ct);

        // The balance starts at 0 and sums only the fetched window. With more movements than take,
        // it is relative to the first movement shown.
        decimal balance = 0;
        var entries = new List<KardexEntryDto>();
        foreach (var m in rows)
        {
            balance += m.Quantity;
            // The reference text is empty when ReferenceType is null, otherwise "type id". Unknown
            // warehouses and users show as empty strings.
            entries.Add(new KardexEntryDto(
                m.OccurredUtc,
                m.Type.ToString(),
                warehouses.GetValueOrDefault(m.WarehouseId, ""),
                m.Quantity,
                m.UnitCost,
                balance,
                m.ReferenceType == null ? "" : $"{m.ReferenceType} {m.ReferenceId}",
                m.Note ?? "",
                users.GetValueOrDefault(m.UserId, "")));
        }
        return entries;
    }

    // Built: RegisterAdjustmentAsync / ApplyAdjustmentAsync (InventoryService.Adjustments.cs, .ApplyAdjustment.cs).
    // Ajuste multi-línea de existencia; guarda el documento y lo regresa.
    public async Task<AdjustmentDto> PostAdjustmentAsync(FullAdjustmentRequest request, Actor actor, CancellationToken ct = default)
    {
        // The inventory.manage permission and a non-empty line list are both required before
        // anything is written.
        actor.Require("inventory.manage");
        if (request.Lines.Count == 0)
            throw new AppException(AppErrorKind.Validation, "adjustment.empty", "Agregue al menos un producto.");

        // The sequence value is both the document's id and its number, padded to six digits: 42
        // becomes AJU-000042.
        var id = await _unitOfWork.RunAsync(async () =>
        {
            var adjustmentId = await _sequences.NextAsync("ajuste", ct);
            var number = $"AJU-{adjustmentId:D6}";
            _db.Add(new InventoryAdjustment(adjustmentId, number, request.Reason, request.Notes, request.Summary, actor.UserId));
            return adjustmentId;
        }, ct);

        // The document is reloaded by the id returned from the unit of work, so it can be mapped
        // to its DTO.
        var doc = await _db.FirstOrDefaultAsync(_db.Query<InventoryAdjustment>().Where(x => x.Id == id), ct);
        return ToDto(doc!, await UserNamesAsync(ct));
    }
}
