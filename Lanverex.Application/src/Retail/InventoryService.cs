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

    // The fragments of this class name the injected services each their own way: one field each.
    private IDataStore dataStore => data; private IDataStore _store => data;
    private IDataStore store => data; private IDataStore _db => data; private IDataStore db => data;
    private IDataStore _data => data; private IDataStore dbContext => data; private IDataStore _userDirectory => data;
    private IUnitOfWork unitOfWork => uow; private IUnitOfWork _unitOfWork => uow;
    private INumberAllocator _series => numbers; private IAuditLog _audit => audit;
    private IClock _clock => clock;
    private ReferenceData profiles => reference;
    private ReferenceData settings => reference; private ReferenceData _business => reference;
    private SiteScope _scope => sites; private SiteScope _siteFilter => sites;
    private SiteScope sedeFiltro => sites; private SiteScope siteAuthorizer => sites; private SiteScope _access => sites;
    private SiteScope access => sites; private SiteScope branchGuard => sites; private SiteScope _tenancy => sites;

    // ---- Movimiento de stock: el corazón del módulo ----

    /// <summary>Registra un movimiento de inventario: actualiza el nivel de la bodega,
    /// escribe el kardex y, si el producto controla lotes o series, sus lotes y sus series.</summary>
    public Task<StockResult> RecordAsync(
        Product product, Guid warehouseId, MovementType type, decimal signedQuantity,
        decimal? entryCost, string? documentNumber, Guid? documentId, string? reason,
        Guid userId, CancellationToken ct, StockOptions? options = null) =>
        MoveAsync(product, warehouseId, signedQuantity, type, reason ?? "", entryCost,
            documentNumber ?? type.ToString(), documentId, userId, options, ct);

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
                    .Where(t => t.Status == TransferStatus.InTransit),
                l => l.TransferId, t => t.Id, (l, t) => new { l.ProductId, l.Quantity }), ct)
            .ContinueWith(t => t.Result.GroupBy(x => x.ProductId)
                                .ToDictionary(g => g.Key, g => g.Sum(x => x.Quantity)), ct);

    /// <summary>Saldo en tránsito de un solo producto.</summary>
    public async Task<decimal> InTransitAsync(Guid productId, CancellationToken ct) =>
        (await data.ListAsync(data.Query<StockTransferLine>()
            .Where(l => l.ProductId == productId)
            .Join(data.Query<StockTransfer>()
                    .Where(t => t.Status == TransferStatus.InTransit),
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
                case MovementType.Sale:
                    signed = -units;
                    break;
                case MovementType.Initial:
                case MovementType.AdjustmentIn:
                case MovementType.Purchase:
                case MovementType.SaleReturn:
                case MovementType.TransferIn:
                    signed = units;
                    break;
                default:
                    throw new AppException(AppErrorKind.Validation, "inventory.mass_bad_type",
                        "Ese tipo de movimiento no se registra por unidades.");
            }
            // No cost or options are passed. A serial-tracked product therefore fails here.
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
            if (type is MovementType.Initial or MovementType.Purchase)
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
                case MovementType.SaleReturn:
                    existing.Return(warehouseId);
                    break;
                // Traslado de vuelta / transferencia entrante: cambia de bodega aquí.
                case MovementType.TransferIn:
                    existing.MoveTo(warehouseId, inTransit: false);
                    break;
                // Ya estaba disponible: un reingreso repetido solo la ubica en esta bodega.
                case var _ when existing.Status == SerialStatus.InStock:
                    existing.MoveTo(warehouseId, inTransit: false);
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
                case MovementType.TransferOut:
                    // The serial keeps ownership and moves to the destination. When no destination
                    // is given, it stays in the source warehouse.
                    item.MoveTo(options.TransferToWarehouseId ?? warehouseId, inTransit: true);
                    break;
                default:
                    item.WriteOff();
                    break;
            }
        }
    }
}
