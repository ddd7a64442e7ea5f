using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>Inventario: stock por bodega, compras, transferencias y ajustes.
/// Todo movimiento de stock pasa por <c>RecordAsync</c>.</summary>
public sealed partial class InventoryService(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers,
    IAuditLog audit, IClock clock, ReferenceData reference, SiteScope sites)
{
    private const int KardexMaxEntries = 2000;

    // ---- Movimiento de stock: el corazón del módulo ----

    /// <summary>Registra un movimiento de inventario: actualiza el nivel de la bodega,
    /// escribe el kardex y, si el producto controla lotes o series, sus lotes y sus series.</summary>
    public async Task<StockResult> RecordAsync(
        Product product, Guid warehouseId, MovementType type, decimal signedQuantity,
        decimal? entryCost, string? documentNumber, Guid? documentId, string? reason,
        Guid userId, CancellationToken ct, StockOptions? options = null)
    {
        // All validations run before anything is read or added, so a rejected movement leaves no
        // partial changes tracked.
        if (!product.IsActive)
            throw new AppException(AppErrorKind.Validation, "product.inactive", product.Name + " está inactivo.");
        if (product.IsService)
            throw new AppException(AppErrorKind.Validation, "product.service_no_stock", product.Name + " es un servicio: no maneja stock.");
        if (signedQuantity == 0)
            throw new AppException(AppErrorKind.Validation, "inventory.zero_quantity", "La cantidad del movimiento no puede ser 0.");

        // Un producto unitario solo entra/sale unidad por unidad, identificada por su serie.
        var incoming = IsIncoming(type);
        // Unit-based products move exactly +1 or -1 per call.
        if (product.IsUnitBased && Math.Abs(signedQuantity) != 1)
            throw new AppException(AppErrorKind.Validation, "serial.single_unit",
                product.Name + " es serializado: el movimiento es una unidad por serie.");

        // Missing options mean no Avco, no forced lot and no serials, so serial-tracked entries
        // will fail with serial.required.
        var options0 = options ?? new StockOptions();
        var level = await data.FirstOrDefaultAsync(
            data.Query<StockLevel>().Where(s => s.ProductId == product.Id && s.WarehouseId == warehouseId), ct);
        // The level row is created on the first movement for this product and warehouse.
        if (level is null)
        {
            level = new StockLevel(product.Id, warehouseId);
            data.Add(level);
        }

        // Captured before the level changes, so the kardex row carries the before, change and
        // after balance.
        var before = level.Quantity;
        var now = clock.UtcNow;
        if (incoming)
        {
            level.ApplyPositive(signedQuantity, entryCost, now);
            // Order matters: ApplyPositive runs first, so an explicit Avco on an AdjustmentIn
            // overrides whatever average it produced. The same value also becomes the product's
            // reference cost.
            if (type == MovementType.AdjustmentIn && options0.Avco is { } avco)
            {
                level.SetAverageCost(avco);
                product.RecordReferenceCost(avco);
            }
        }
        else
        {
            // Under Free, no limit is passed. Under AllowAndRecord, the limit is the balance plus
            // MaxNegative; otherwise it is the balance alone. Example: balance 5 and MaxNegative
            // 10 give 15 available.
            var available = InventoryPolicy.NegativeStock == NegativeStockMode.Free
                ? (decimal?)null
                : level.Quantity + (InventoryPolicy.NegativeStock == NegativeStockMode.AllowAndRecord ? level.MaxNegative : 0m);
            var shortfall = level.ApplyNegative(-signedQuantity, available);
            // Any shortfall goes to RecordShortage, but a row is written only under
            // AllowAndRecord.
            if (shortfall > 0) RecordShortage(product, level, shortfall, type, documentNumber, documentId, now, userId);
        }

        // Lots are allocated only on exits in this method. Entries do not touch lot balances here.
        if (!incoming && product.ControlsLots)
        {
            var quantity = -signedQuantity;
            var picks = await AllocateLotsAsync(product, warehouseId, quantity,
                type == MovementType.Entry ? options0.LotId : null, ct);
            foreach (var (lotId, q) in picks)
            {
                // A pick with no lot id falls back to the SIN-LOTE lot.
                var lot = lotId is not null
                    ? await data.FirstOrDefaultAsync(data.Query<Lot>().Where(l => l.Id == lotId), ct)
                      ?? throw AppException.NotFound("lot.not_found", "Lote no encontrado.")
                    : await NoLotAsync(product, ct);
                // The delta is negative because this is an exit of q units from the lot.
                await ApplyLotAsync(lot.Id, warehouseId, -q, ct);
                data.Add(new LotMovement(lot.Id, warehouseId, type, -q, documentNumber ?? type.ToString(), documentId, now, userId));
            }
        }

        if (product.TracksSerials)
        {
            var entering = IsIncoming(type);
            // Entries need the full Serials list. Exits take the single Serial, and only SaleNote
            // may omit it.
            var list = entering
                ? (options0.Serials ?? throw new AppException(AppErrorKind.Validation, "serial.required",
                                          product.Name + " requiere su número de serie.")).ToList()
                : (options0.Serial is not null
                    ? new List<string> { options0.Serial }
                    : (type == MovementType.SaleNote ? new List<string>() : throw new AppException(AppErrorKind.Validation,
                        "serial.required", product.Name + ": indique la serie a vender.")));
            if (!entering)
            {
                // The cast drops any fraction, so 2.5 units count as 2.
                var units = (int)Math.Abs(signedQuantity);
                // The serial count must match the units moved. A SaleNote is the one case allowed
                // with no serial at all.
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
        await uow.SaveChangesAsync(ct);
        await data.AddAsync(new StockMovement(
            product.Id, warehouseId, type, before, signedQuantity, level.Quantity,
            documentNumber, documentId, reason, entryCost, userId, now, options0.RegisterId), ct);

        // El kardex se limita a 2.000 movimientos por producto: si queda con más,
        // se borran los más antiguos.
        var total = await data.CountAsync(data.Query<StockMovement>().Where(m => m.ProductId == product.Id), ct);
        // The oldest rows are trimmed by Date, then Id. Example: 2003 rows after this movement
        // delete the 3 oldest.
        if (total > KardexMaxEntries)
            await data.ExecuteDeleteAsync(
                data.Query<StockMovement>().Where(m => m.ProductId == product.Id)
                    .OrderBy(m => m.Date).ThenBy(m => m.Id).Take(total - KardexMaxEntries), ct);

        return new StockResult(product.Id, warehouseId, before, level.Quantity);
    }

    /// <summary>Deja constancia del faltante cuando la política permite stock negativo y pide registrarlo.</summary>
    private void RecordShortage(
        Product product, StockLevel level, decimal shortfall, MovementType type,
        string? documentNumber, Guid? documentId, DateTime now, Guid userId)
    {
        if (InventoryPolicy.NegativeStock == NegativeStockMode.AllowAndRecord)
            data.Add(new StockShortage(product.Id, level.WarehouseId, shortfall, level.Quantity,
                type, documentNumber, documentId, now, userId));
    }

    /// <summary>Saldo en tránsito por producto: rebajado de la bodega origen de una
    /// transferencia enviada (Sent o PartialReceipt) pero todavía sin entrar a la de
    /// destino. NUNCA cuenta como existencia: para decidir si la mercadería se puede vender
    /// siempre se usa el stock real de una bodega, no la suma de lo que anda viajando.</summary>
    public async Task<Dictionary<Guid, decimal>> InTransitAsync(
        IReadOnlyCollection<Guid> productIds, CancellationToken ct) =>
        await data.ListAsync(data.Query<StockTransferLine>()
            .Where(l => productIds.Contains(l.ProductId))
            .Join(data.Query<StockTransfer>()
                    .Where(t => t.Status == TransferStatus.Sent
                                || t.Status == TransferStatus.PartialReceipt),
                l => l.TransferId, t => t.Id, (l, t) => new { l.ProductId, l.Quantity }), ct)
            .ContinueWith(t => t.Result.GroupBy(x => x.ProductId)
                                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity)), ct);

    /// <summary>Saldo en tránsito de un solo producto.</summary>
    public async Task<decimal> InTransitAsync(Guid productId, CancellationToken ct) =>
        (await data.ListAsync(data.Query<StockTransferLine>()
            .Where(l => l.ProductId == productId)
            .Join(data.Query<StockTransfer>()
                    .Where(t => t.Status == TransferStatus.Sent
                                || t.Status == TransferStatus.PartialReceipt),
                l => l.TransferId, t => t.Id, (l, t) => l.Quantity), ct)).Sum();

    /// <summary>Registro masivo de movimientos por unidades: el signo lo da el tipo de
    /// movimiento.</summary>
    public async Task RecordEntriesAsync(
        IReadOnlyList<(Product Product, Guid WarehouseId, decimal Units)> entries, MovementType type,
        string? documentNumber, Guid? documentId, string? reason, Guid userId, CancellationToken ct)
    {
        foreach (var (product, warehouseId, units) in entries)
        {
            decimal signed;
            // Units are taken as a positive amount, and the type supplies the sign. Types not
            // listed here, such as transfers out or plain entries, are rejected.
            switch (type)
            {
                case MovementType.AdjustmentOut:
                case MovementType.Damage:
                case MovementType.Sale:
                case MovementType.SaleNote:
                    signed = -units;
                    break;
                case MovementType.AdjustmentIn:
                case MovementType.Purchase:
                case MovementType.Return:
                case MovementType.TransferIn:
                    signed = units;
                    break;
                default:
                    throw new AppException(AppErrorKind.Validation, "inventory.mass_bad_type",
                        "Ese tipo de movimiento no se registra por unidades.");
            }
            // No cost or options are passed. A serial-tracked product therefore fails here unless
            // the type is SaleNote.
            await RecordAsync(product, warehouseId, type, signed, null, documentNumber, documentId, reason, userId, ct);
        }
    }

    // ---- Registro rápido por caja ----

    /// <summary>Registra un movimiento usando la bodega de la caja. Misma regla de stock
    /// que cualquier otro movimiento.</summary>
    public async Task<StockResult> RecordAtRegisterAsync(
        Product product, Guid registerId, MovementType type, decimal signedQuantity,
        decimal? entryCost, string? documentNumber, Guid? documentId, string? reason,
        Guid userId, CancellationToken ct, StockOptions? options = null)
    {
        // The register's warehouse is resolved first; after that, the movement follows exactly the
        // same rules as RecordAsync.
        var warehouseId = await reference.WarehouseForRegisterAsync(registerId, ct);
        return await RecordAsync(product, warehouseId, type, signedQuantity, entryCost,
            documentNumber, documentId, reason, userId, ct, options);
    }

    // ---- Lotes y series ----

    /// <summary>Lote de una entrada: el indicado, o el del número dado, que se crea con su
    /// vencimiento si todavía no existe.</summary>
    private async Task<Lot> ResolveLotForEntryAsync(Product product, StockOptions options,
        MovementType type, CancellationToken ct)
    {
        if (options.LotId is { } lotId)
            return await data.FirstOrDefaultAsync(data.Query<Lot>().Where(l => l.Id == lotId), ct)
                   ?? throw AppException.NotFound("lot.not_found", "Lote no encontrado.");

        // Trimmed and upper-cased, so " ab1 " and "AB1" resolve to the same lot.
        var number = options.LotNumber?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(number))
        {
            // Compra/entrada de producto que controla lotes: el número se obliga. Los demás
            // movimientos usan el comodín "SIN LOTE".
            if (type is MovementType.Entry or MovementType.Purchase)
                throw new AppException(AppErrorKind.Validation, "lot.required",
                    product.Name + " controla lotes: indique el lote y su vencimiento.");
            // This must be the same number NoLotAsync searches for, so that both paths land on one
            // wildcard lot per product.
            number = "SIN-LOTE";
        }
        var lot = await data.FirstOrDefaultAsync(
            data.Query<Lot>().Where(l => l.ProductId == product.Id && l.Number == number), ct);
        if (lot is null)
        {
            // ExpiresOn is used only when the lot is created here.
            lot = new Lot(product.Id, number, options.ExpiresOn);
            data.Add(lot);
        }
        // Un lote existente NO cambia su vencimiento desde un registro.
        return lot;
    }

    /// <summary>Aplica un cambio de unidades al saldo del lote en la bodega.</summary>
    private async Task ApplyLotAsync(Guid lotId, Guid warehouseId, decimal delta, CancellationToken ct)
    {
        var stock = await data.FirstOrDefaultAsync(
            data.Query<LotStock>().Where(s => s.LotId == lotId && s.WarehouseId == warehouseId), ct);
        if (stock is null)
        {
            stock = new LotStock(lotId, warehouseId);
            data.Add(stock);
        }
        stock.Apply(delta);
    }

    /// <summary>Distribuye la salida entre lotes: el indicado tal cual, o por FEFO
    /// —el que vence antes es el que sale primero—. Los sin fecha al final; el comodín
    /// "sin lote" cubre lo que no encaja en ningún lote real.</summary>
    private async Task<List<(Guid? LotId, decimal Quantity)>> AllocateLotsAsync(
        Product product, Guid warehouseId, decimal quantity, Guid? forcedLot, CancellationToken ct)
    {
        if (forcedLot is { } forced)
        {
            var fine = await data.FirstOrDefaultAsync(
                data.Query<LotStock>().Where(s => s.LotId == forced && s.WarehouseId == warehouseId), ct);
            // A forced lot must cover the whole quantity in this warehouse; it is never split with
            // other lots.
            if (fine is null || fine.Quantity < quantity)
                throw AppException.Conflict("lot.insufficient", "El lote no tiene unidades suficientes en esa bodega.");
            return [(forced, quantity)];
        }
        var lots = data.Query<LotStock>().Where(s => s.WarehouseId == warehouseId && s.Quantity > 0)
            .Join(data.Query<Lot>().Where(l => l.ProductId == product.Id), s => s.LotId, l => l.Id,
                (LotStock _, Lot l) => l);
        var rows = await data.ListAsync(lots, ct);

        var picks = new List<(Guid? LotId, decimal Quantity)>();
        var remaining = quantity;
        // FEFO order: the earliest expiry goes first, a lot with no expiry sorts as
        // DateOnly.MaxValue (last), and ties are broken by lot number.
        foreach (var lot in rows.OrderBy(l => l.ExpiresOn ?? DateOnly.MaxValue).ThenBy(l => l.Number))
        {
            if (remaining <= 0) break;
            // The join above only returned lots with a LotStock row in this warehouse, which is
            // what the null-forgiving operator relies on.
            var saldo = (await data.FirstOrDefaultAsync(
                data.Query<LotStock>().Where(s => s.LotId == lot.Id && s.WarehouseId == warehouseId), ct))!.Quantity;
            // Takes what each lot holds until the quantity is covered. Example: 10 requested
            // against lots holding 4 and 8 picks 4, then 6.
            var take = Math.Min(remaining, saldo);
            picks.Add((lot.Id, take));
            remaining -= take;
        }
        // Lo que no cubren los lotes se descarga al comodín "sin lote", para que lote y
        // total no se aparten.
        if (remaining > 0)
        {
            var loose = await NoLotAsync(product, ct);
            picks.Add((loose.Id, remaining));
        }
        return picks;
    }

    /// <summary>El lote "sin lote" del producto: el comodín para lo que no tiene número.</summary>
    private async Task<Lot> NoLotAsync(Product product, CancellationToken ct)
    {
        var lot = await data.FirstOrDefaultAsync(
            data.Query<Lot>().Where(l => l.ProductId == product.Id && l.Number == "SIN-LOTE"), ct);
        if (lot is null)
        {
            lot = new Lot(product.Id, "SIN-LOTE", null);
            data.Add(lot);
        }
        return lot;
    }

    /// <summary>Entrada a un lote dado: valida que exista y le asigna toda la cantidad.</summary>
    private async Task<List<(Guid? LotId, decimal Quantity)>> EnterLotsAsync(
        Product product, Guid warehouseId, Guid lotId, decimal quantity, CancellationToken ct)
    {
        var lot = await data.FirstOrDefaultAsync(data.Query<Lot>().Where(l => l.Id == lotId), ct)
                   ?? throw AppException.NotFound("lot.not_found", "Lote no encontrado.");
        return [(lot.Id, quantity)];
    }

    /// <summary>Una entrada: recibe cada serie, la crea o reubica la existente.</summary>
    private async Task EnterSerialsAsync(
        Product product, Guid warehouseId, List<string> serials, MovementType type,
        string document, CancellationToken ct)
    {
        foreach (var s in serials)
        {
            var existing = await data.FirstOrDefaultAsync(
                data.Query<SerialItem>().Where(x => x.ProductId == product.Id && x.Serial == s), ct);
            if (existing is null)
            {
                data.Add(new SerialItem(product.Id, s, warehouseId, document));
                continue;
            }
            switch (type)
            {
                // Devolución de venta: vuelve a estar disponible.
                case MovementType.Return:
                    existing.Return(warehouseId);
                    break;
                // Traslado de vuelta / transferencia entrante: cambia de bodega aquí.
                case MovementType.TransferIn:
                case MovementType.ReturnedToLocation:
                    existing.MoveTo(warehouseId, keepOwnership: false);
                    break;
                // Ya estaba disponible: un reingreso repetido solo la ubica en esta bodega.
                case var _ when existing.Status == SerialStatus.Available:
                    existing.MoveTo(warehouseId, keepOwnership: false);
                    break;
                default:
                    throw AppException.Conflict("serial.duplicate", $"La serie {s} de {product.Name} ya está registrada.");
            }
        }
    }

    /// <summary>Una venta/factura/traslado/baja: cada serie debe estar donde la vienen a llevar.</summary>
    private async Task ExitSerialsAsync(
        Product product, Guid warehouseId, List<string> serials, MovementType type,
        StockOptions options, CancellationToken ct)
    {
        foreach (var s in serials)
        {
            var item = await data.FirstOrDefaultAsync(
                           data.Query<SerialItem>().Where(x => x.ProductId == product.Id && x.Serial == s), ct)
                       ?? throw AppException.NotFound("serial.not_found", $"La serie {s} no existe para {product.Name}.");
            // The warehouse check applies only to available serials. A serial that is not
            // available passes it from any warehouse.
            if (item.IsAvailable && item.WarehouseId != warehouseId)
                throw AppException.Conflict("serial.other_warehouse", $"La serie {s} está en otra bodega.");

            switch (type)
            {
                case MovementType.Sale: // la garantía corre desde la fecha de venta
                    // The warranty end is SoldOn plus WarrantyMonths; zero or negative months mean
                    // no warranty. Without sale data, the serial is written off instead.
                    if (options.Sale is { } fac)
                        item.Sell(fac.SaleId, fac.SaleNumber, fac.CustomerId, clock.UtcNow,
                            product.WarrantyMonths <= 0 ? null : fac.SoldOn.AddMonths(product.WarrantyMonths));
                    else item.WriteOff();
                    break;
                case MovementType.SaleNote: // nota de venta: se vende sin garantía
                    if (options.Sale is { } dif)
                        item.Sell(dif.SaleId, dif.SaleNumber, dif.CustomerId, clock.UtcNow, null);
                    else item.WriteOff();
                    break;
                case MovementType.TransferOut:
                    // The serial keeps ownership and moves to the destination. When no destination
                    // is given, it stays in the source warehouse.
                    item.MoveTo(options.TransferToWarehouseId ?? warehouseId, keepOwnership: true);
                    break;
                default:
                    item.WriteOff();
                    break;
            }
        }
    }

    // ---- Consulta ----

    public async Task<PagedResult<StockDto>> GetStockAsync(
        Actor actor, string? search, bool onlyWithStock, int skip, int take,
        CancellationToken ct = default, Guid? warehouseId = null)
    {
        var rows = await StockRowsAsync(actor, search, warehouseId, ct);
        // Only zero is excluded; negative balances still appear.
        var withStock = onlyWithStock ? rows.Where(r => r.Level.Quantity != 0) : rows;

        var total = await data.CountAsync(withStock, ct);
        var page = await data.ListAsync(withStock.OrderBy(r => r.Product.Name).Skip(skip).Take(take), ct);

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
        // Non-zero includes negatives, so the on-hand sum can be reduced by negative balances.
        var withStock = rows.Where(r => r.Level.Quantity != 0);
        var productCount = await data.CountAsync(withStock, ct);
        var onHand = await data.ListAsync(withStock.Select(r => r.Level.Quantity), ct);
        // Only products with a positive minimum count as below it. Rows at exactly 0 are already
        // excluded, so an empty product is not counted.
        var below = await data.CountAsync(withStock.Where(r => r.Product.MinStock > 0
                                                               && r.Level.Quantity < r.Product.MinStock), ct);
        // Value is computed in memory over all visible rows. Zero rows add nothing. Example: 3
        // units at an average of 2.50 add 7.50.
        var totalValue = rows.ToList().Sum(r => r.Level.Quantity * r.Level.AverageCost);
        return new StockSummaryDto(productCount, onHand.Sum(), below, totalValue);
    }

    /// <summary>Filas de existencia visibles para el actor: hay que cruzar con los sitios
    /// del actor. Misma regla para la grilla y su resumen: nadie ve existencia de una sede
    /// que no le corresponde.</summary>
    private async Task<IQueryable<StockRow>> StockRowsAsync(
        Actor actor, string? search, Guid? warehouseId, CancellationToken ct)
    {
        // Every stock query here is limited to the warehouses this actor may see.
        var site = await IdentityAuthorization.SitesAsync(
            data.Query<Warehouse>(), sites.AllowedTargets, actor.UserId, actor.IsAdmin, ct);

        var hasSearch = !string.IsNullOrWhiteSpace(search);
        // The term is compared against lower-cased fields, so the search ignores case.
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

    /// <summary>Disponibilidad de un producto bodega a bodega: cada bodega activa con su
    /// sucursal; sin existencia aparece igual, en 0.</summary>
    public async Task<IReadOnlyList<StockByWarehouseDto>> GetStockByWarehouseAsync(
        Actor actor, Guid productId, CancellationToken ct = default)
    {
        // Solo los sitios donde este usuario tiene permiso de ver inventario
        var site = await StockSitesAsync(actor, ct);

        // Warehouses whose branch is inactive are dropped below.
        var branches = (await data.ListAsync(data.Query<Branch>().Where(b => b.IsActive), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        var warehouses = (await data.ListAsync(site.Of(data.Query<Warehouse>())
                .Where(w => w.IsActive), ct))
            .Where(w => branches.ContainsKey(w.BranchId))
            .ToList();
        // A warehouse with no level row shows 0 through GetValueOrDefault.
        var levels = (await data.ListAsync(data.Query<StockLevel>()
            .Where(s => s.ProductId == productId), ct))
            .ToDictionary(s => s.WarehouseId, s => s.Quantity);

        // Sorted by branch name, with each branch's default warehouse listed first.
        return warehouses.OrderBy(w => branches.GetValueOrDefault(w.BranchId))
            .ThenByDescending(w => w.IsDefault)
            .Select(w => new StockByWarehouseDto(w.Id, w.Name, w.BranchId,
                branches.GetValueOrDefault(w.BranchId, ""), levels.GetValueOrDefault(w.Id)))
            .ToList();
    }

    /// <summary>La grilla producto x bodega, paginada.</summary>
    public async Task<StockMatrixDto> GetStockMatrixAsync(
        Actor actor, string? search, Guid? categoryId, Guid? branchId, bool onlyWithStock,
        int skip, int take, CancellationToken ct = default)
    {
        var site = await StockSitesAsync(actor, ct);
        var warehouses = await data.ListAsync(site.Of(data.Query<Warehouse>())
            .Where(w => w.IsActive), ct);
        // The branch filter runs after the visibility filter, so it can only narrow the visible
        // warehouses.
        if (branchId is not null) warehouses = warehouses.Where(w => w.BranchId == branchId).ToList();
        var branches = (await data.ListAsync(data.Query<Branch>().Where(b => b.IsActive), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        warehouses = warehouses.Where(w => branches.ContainsKey(w.BranchId)).ToList();

        var productsQ = data.Query<Product>().Where(p => p.IsActive && p.Kind != ProductKind.Service);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var term = RowCodec.CasePattern(search);
            productsQ = productsQ.Where(p => p.Name.ToLower().Contains(term)
                || p.Sku.ToLower().Contains(term) || (p.Barcode != null && p.Barcode.ToLower().Contains(term)));
        }
        if (categoryId is not null) productsQ = productsQ.Where(p => p.CategoryId == categoryId);

        // Levels are loaded for every active product in the visible warehouses, not just the
        // current page. onlyWithStock and the cells both read from this set.
        var levelsQ = data.Query<StockLevel>().Where(l =>
            data.Query<Product>().Where(p => p.IsActive).Select(p => p.Id).Contains(l.ProductId)
            && warehouses.Select(w => w.Id).Contains(l.WarehouseId));
        var levels = await data.ListAsync(levelsQ, ct);
        var byProduct = levels.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.ToDictionary(l => l.WarehouseId, l => l.Quantity));

        if (onlyWithStock)
        {
            // This only checks that a level row exists in a visible warehouse. A product whose
            // level is exactly 0 still counts as "with stock" here, unlike GetStockAsync, which
            // filters on quantity.
            var ids = byProduct.Keys.ToHashSet();
            productsQ = productsQ.Where(p => ids.Contains(p.Id));
        }
        var total = await data.CountAsync(productsQ, ct);
        var products = await data.ListAsync(productsQ.OrderBy(p => p.Name).Skip(skip).Take(take), ct);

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

    // ---- Compras ----

    /// <summary>Compra simple: se traduce a la compra completa con los valores por defecto.</summary>
    public Task<PurchaseDto> RegisterPurchaseAsync(Actor actor, PurchaseRequest request, CancellationToken ct = default) =>
        RegisterPurchaseAsync(actor, new PurchaseRequest3(
            null,
            request.SupplierName,
            request.SupplierTaxId,
            request.InvoiceReference,
            request.Notes,
            null,
            null,
            request.Lines.Select(l => new PurchaseLineInput3(
                l.ProductId, l.Quantity, l.UnitCost,
                null, null, null,
                0m, null, null,
                0m, 0m, 0m, null)).ToList(),
            false,
            null, 0m,
            null, null,
            false,
            null, null,
            null,
            false, false,
            null,
            null, null,
            null),
        ct);
}
