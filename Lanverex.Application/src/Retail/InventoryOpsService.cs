/*
 * Handles suppliers, purchase orders and stock transfers, reading through a shared data store and
 * committing through the unit of work. Listings filter by search text and by the sites the actor
 * may see, then map entities to DTOs through helpers in other fragments of this partial class.
 * Writes check a permission string on the actor and, for orders and transfers, warehouse access
 * before anything changes. Purchase order saves and transfer sends run inside the transaction
 * runner, and the result is reloaded afterwards so the returned DTO reflects what was saved.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Casos de uso de proveedores, órdenes de compra y traslados entre bodegas.</summary>
public sealed partial class InventoryOpsService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly ITransactionRunner _tx;
    private readonly INumberAllocator _numbers;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Business settings, read here for the supplier tax-data requirement and passed to the
    /// document period calculation.
    /// </summary>
    private readonly ReferenceData _reference;
    private readonly InventoryService _inventory;
    private readonly CatalogService _catalog;
    private readonly AuthorizationGuard _guard;
    /// <summary>
    /// Per-actor site scope: filters queries to allowed warehouses and throws when a given
    /// warehouse is out of reach.
    /// </summary>
    private readonly SiteScope _sites;

    public InventoryOpsService(IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers,
        IAuditLog audit, IClock clock, ReferenceData reference, InventoryService inventory, CatalogService catalog, AuthorizationGuard guard, SiteScope sites)
    { _data = data; _uow = uow; _tx = tx; _numbers = numbers; _audit = audit; _clock = clock; _reference = reference; _inventory = inventory; _catalog = catalog; _guard = guard; _sites = sites; }

    // The fragments of this class name the injected services each their own way: one field each.
    private IDataStore _store => _data; private IDataStore data => _data;
    private IDataStore db => _data; private IDataStore _db => _data;
    private IUnitOfWork unitOfWork => _uow;
    private IClock clock => _clock; private IAuditLog audit => _audit;
    private INumberAllocator numbers => _numbers; private ReferenceData business => _reference;
    private SiteScope _scope => _sites; private SiteScope scope => _sites;
    private SiteScope warehouseAccess => _sites; private SiteScope _ownerships => _sites; private ITransactionRunner _unitOfWork => _tx;
    private InventoryService inventory => _inventory; private InventoryService stock => _inventory; private AuthorizationGuard authz => _guard;

    /// <summary>Todos los proveedores activos, para los selectores. La lista paginada va por <see cref="GetSuppliersPageAsync"/>.</summary>
    public async Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(string? search, CancellationToken ct = default)
    {
        // Selectors get at most 500 suppliers in name order and no total, so a larger set is cut
        // at the 500th name.
        var list = await _data.ListAsync(SuppliersQuery(search).OrderBy(s => s.Name).Take(500), ct);
        return await ToSupplierDtosAsync(list, ct);
    }

    /// <summary>Proveedores de la lista con su página y total — el saldo se calcula solo para la página.</summary>
    public async Task<PagedResult<SupplierDto>> GetSuppliersPageAsync(string? search, int skip, int take, CancellationToken ct = default)
    {
        var query = SuppliersQuery(search);
        var total = await _data.CountAsync(query, ct);
        // A negative skip becomes 0 and take is clamped to 1..200, so take 0 returns one row and
        // take 500 returns 200. Ordering by Id after Name keeps pages stable when names repeat.
        // The total counts the whole filtered query, not the page.
        var list = await _data.ListAsync(query.OrderBy(x => x.Name).ThenBy(x => x.Id).Skip(Math.Max(skip, 0)).Take(Math.Clamp(take, 1, 200)), ct);
        return new PagedResult<SupplierDto>(await ToSupplierDtosAsync(list, ct), total);
    }

    private IQueryable<Supplier> SuppliersQuery(string? search)
    {
        // Only the deletion mark is filtered, so suppliers with DeletedUtc set never appear while
        // every other supplier can.
        var q = _data.ReadOnly<Supplier>().Where(s => s.DeletedUtc == null);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Name matches anywhere, while tax id matches only as a prefix. Names are stored in
            // upper case and the column's collation tells case apart, so the text goes in upper case.
            var upper = search.ToUpperInvariant();
            // The tax id prefix uses the search exactly as given, untrimmed and not upper-cased:
            // for "acme" the name test looks for "ACME" and the tax test for "acme".
            q = q.Where(s => s.Name.Contains(upper) || (s.TaxId != null && s.TaxId.StartsWith(search)));
        }

        return q;
    }

    public async Task<SupplierDto> SaveSupplierAsync(Actor actor, Guid? id, SaveSupplierRequest r, CancellationToken ct = default)
    {
        actor.Require("purchases.suppliers");
        Supplier supplier;
        // A null id creates the supplier; the updates below then apply identically to new and
        // existing suppliers.
        if (id == null)
        {
            supplier = new Supplier(r.Name, r.TaxId);
            _data.Add(supplier);
        }
        else
        {
            supplier = await _data.FirstOrDefaultAsync(_data.Query<Supplier>().Where(s => s.Id == id), ct) ?? throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");
        }

        supplier.SetDocumentType((int)r.DocType);
        supplier.Update(r.Name, r.TaxId, r.ContactName, r.Phone, r.Email, r.Address, r.IsActive);
        supplier.SetCreditDays(r.CreditDays);
        // The business setting decides whether the request's tax data is required when the profile
        // is applied.
        TaxProfiles.Apply(supplier.Tax, r.Tax, r.Address, (await _reference.BusinessAsync(ct)).RequireSupplierTaxData);
        // A null list leaves the supplier's retentions as they are; an empty list passes the check
        // (0 rows against 0 distinct ids) and is still handed to SetRetentions.
        if (r.RetentionIds != null)
        {
            var held = await _data.CountAsync(_data.Query<RetentionConcept>().Where(x => r.RetentionIds.Contains(x.Id)), ct);
            // Duplicates collapse before comparing: ids [a, a, b] with both stored give 2 rows and
            // 2 distinct ids and pass; if b is unknown, 1 differs from 2 and the save fails.
            if (held != r.RetentionIds.Distinct().Count())
            {
                throw AppException.NotFound("retention.not_found", "Una de las retenciones no existe.");
            }

            supplier.SetRetentions(r.RetentionIds);
        }

        // One save commits the supplier fields, tax profile and retentions together.
        await _uow.SaveChangesAsync(ct);
        return ToDto(supplier);
    }

    /// <summary>Órdenes de compra de la empresa. Solo las abiertas, o las del periodo que se está viendo.</summary>
    public async Task<IReadOnlyList<PurchaseOrderDto>> GetPurchaseOrdersAsync(Actor actor, bool openOnly, CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null, string? search = null, int take = 300)
    {
        // The actor's site scope narrows the orders before any other filter is added.
        var q = (await _sites.ForAsync(actor, ct)).Of(_data.Query<PurchaseOrder>());
        if (openOnly)
        {
            // Open means draft, sent or partially received.
            q = q.Where(o => o.Status == PurchaseOrderStatus.Draft || o.Status == PurchaseOrderStatus.Sent || o.Status == PurchaseOrderStatus.PartiallyReceived);
        }

        var (fu, tu) = await DocumentPeriod.UtcAsync(_clock, _reference, from, to, ct);
        if (fu != null)
        {
            // Open orders bypass both period bounds, so an open order from long before the period
            // is still listed; received or cancelled orders must have CreatedUtc within [from,
            // to).
            q = q.Where(o => o.Status == PurchaseOrderStatus.Draft || o.Status == PurchaseOrderStatus.Sent || o.Status == PurchaseOrderStatus.PartiallyReceived || o.CreatedUtc >= fu);
        }

        if (tu != null)
        {
            q = q.Where(o => o.Status == PurchaseOrderStatus.Draft || o.Status == PurchaseOrderStatus.Sent || o.Status == PurchaseOrderStatus.PartiallyReceived || o.CreatedUtc < tu);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var q0 = search.Trim();
            var upper = q0.ToUpperInvariant();
            var suppliers = _data.Query<Supplier>().Where(s => s.Name.Contains(upper) || (s.TaxId != null && s.TaxId.StartsWith(q0))).Select(s => s.Id);
            // Order numbers and supplier names are matched against the upper-cased search, the tax
            // id against the trimmed text as typed. The supplier subquery stays part of the query
            // rather than being loaded first.
            q = q.Where(o => o.Number.Contains(upper) || suppliers.Contains(o.SupplierId));
        }

        // Newest first; take goes through the shared period helper with 300 as its second
        // argument.
        var list = await _data.ListAsync(q.OrderByDescending(o => o.CreatedUtc).Take(DocumentPeriod.Take(take, 300)), ct);
        return await ToDtosAsync(list, ct);
    }

    public async Task<PurchaseOrderDto> GetPurchaseOrderAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        // Throws when the order is missing, then checks the actor can reach its warehouse. The
        // internal overload below skips that check and is used after a write has already checked
        // access.
        var order = await RequireOrderAsync(id, ct);
        await _sites.RequireWarehouseAsync(actor, order.WarehouseId, ct);
        return (await ToDtosAsync([order], ct))[0];
    }

    internal async Task<PurchaseOrderDto> GetPurchaseOrderAsync(Guid id, CancellationToken ct)
    {
        var order = await RequireOrderAsync(id, ct);
        return (await ToDtosAsync([order], ct))[0];
    }

    public async Task<PurchaseOrderDto> SavePurchaseOrderAsync(Actor actor, Guid? id, SavePurchaseOrderRequest r, CancellationToken ct = default)
    {
        actor.Require("purchases.orders");
        // The supplier only has to exist; the warehouse must also be active.
        if (!await _data.AnyAsync(_data.Query<Supplier>().Where(s => s.Id == r.SupplierId), ct))
        {
            throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");
        }

        if (!await _data.AnyAsync(_data.Query<Warehouse>().Where(w => w.Id == r.WarehouseId && w.IsActive), ct))
        {
            throw AppException.NotFound("warehouse.not_found", "Bodega no encontrada.");
        }

        // On edit this checks the target warehouse and the line in the transaction checks the
        // order's current one, so moving an order needs access to both.
        await _sites.RequireWarehouseAsync(actor, r.WarehouseId, ct);
        var ids = r.Lines.Select(l => l.ProductId).ToList();
        var products = (await _data.ListAsync(_data.Query<Product>().Where(p => ids.Contains(p.Id)), ct)).ToDictionary(p => p.Id);
        // Only products that were found are tested here; an id with no product is rejected later,
        // when the lines are built.
        if (products.Values.Any(p => !p.TrackStock))
        {
            throw new AppException(AppErrorKind.Validation, "po.no_stock", "Solo se piden productos que controlan inventario.");
        }

        var order = await _tx.RunAsync(async () =>
        {
            PurchaseOrder po;

            if (id == null)
            {
                // A series number is allocated only for new orders, inside the transaction.
                var number = await _numbers.NextAsync(SeriesKind.PurchaseOrder, ct);
                po = new PurchaseOrder(number, r.SupplierId, r.WarehouseId, _clock.UtcNow, r.ExpectedOn, r.Notes, actor.UserId);
                _data.Add(po);
            }
            else
            {
                po = await RequireOrderAsync(id.Value, ct);
                await _sites.RequireWarehouseAsync(actor, po.WarehouseId, ct);
                po.Reconfigure(r.SupplierId, r.WarehouseId, r.ExpectedOn, r.Notes);
            }

            // Presentations are used by position: line i is paired with presentations[i].
            var presentations = await _inventory.PurchasePresentationsAsync(r.Lines.Select(x => x.ProductId).ToList(), r.Lines.Select(x => x.PresentationId).ToList(), ct);

            // An unknown product throws from inside the transaction callback, before
            // SaveChangesAsync runs.
            po.SetLines(r.Lines.Select((l, i) => (products.TryGetValue(l.ProductId, out var p) ? p : throw AppException.NotFound("product.not_found", "Producto no encontrado."), l.Quantity, l.UnitCost, presentations[i])));

            await _uow.SaveChangesAsync(ct);
            return po;
        }, ct);

        // Reloads through the internal overload, since access was already checked above.
        return await GetPurchaseOrderAsync(order.Id, ct);
    }

    /// <summary>Cambiar el estado de una orden: enviarla al proveedor o anularla.</summary>
    public async Task<PurchaseOrderDto> SetPurchaseOrderStatusAsync(Actor actor, Guid id, PurchaseOrderState status, CancellationToken ct = default)
    {
        actor.Require("purchases.orders");
        var order = await RequireOrderAsync(id, ct);
        await _sites.RequireWarehouseAsync(actor, order.WarehouseId, ct);
        // Received is carried out as Close. Whether a move is allowed from the current status is
        // up to the order's own methods; any other requested value fails with po.status.
        switch (status)
        {
            case PurchaseOrderState.Sent:
                order.MarkSent();
                break;
            case PurchaseOrderState.Draft:
                order.ReturnToDraft();
                break;
            case PurchaseOrderState.Cancelled:
                order.Cancel();
                break;
            case PurchaseOrderState.Received:
                order.Close();
                break;
            default:
                throw new AppException(AppErrorKind.Validation, "po.status", "Cambio de estado no permitido.");
        }

        await _uow.SaveChangesAsync(ct);
        return await GetPurchaseOrderAsync(id, ct);
    }

    // ---------- Traslados ----------

    public async Task<IReadOnlyList<TransferDto>> GetTransfersAsync(Actor actor, int take, CancellationToken ct = default,
        DateOnly? from = null, DateOnly? to = null, string? search = null)
    {
        // The actor's site scope narrows the transfers before the period and search filters.
        var q = (await _sites.ForAsync(actor, ct)).Of(_data.Query<StockTransfer>());
        var (fu, tu) = await DocumentPeriod.UtcAsync(_clock, _reference, from, to, ct);
        if (fu != null)
        {
            // In-transit transfers bypass both period bounds; transfers in other states need
            // SentUtc within [from, to).
            q = q.Where(t => t.Status == TransferStatus.InTransit || t.SentUtc >= fu);
        }

        if (tu != null)
        {
            q = q.Where(t => t.Status == TransferStatus.InTransit || t.SentUtc < tu);
        }

        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            var upper = s.ToUpperInvariant();
            var warehouses = _data.Query<Warehouse>().Where(w => w.Name.Contains(upper)).Select(w => w.Id);
            // Number and warehouse names are matched upper-cased, notes against the trimmed text
            // as typed; a name match on either the origin or the destination warehouse includes
            // the transfer.
            q = q.Where(t => t.Number.Contains(upper) || (t.Notes != null && t.Notes.Contains(s)) || warehouses.Contains(t.FromWarehouseId) || warehouses.Contains(t.ToWarehouseId));
        }

        // Newest sends first; the take goes through the same helper as orders, with 100 here
        // instead of 300.
        var list = await _data.ListAsync(q.OrderByDescending(t => t.SentUtc).Take(DocumentPeriod.Take(take, 100)), ct);
        return await ToDtosAsync(list, ct);
    }

    /// <summary>Traslado con su detalle. Lo ve quien envía o recibe; a quien no, no existe.</summary>
    public async Task<TransferDto> GetTransferAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var transfer = await RequireTransferAsync(id, ct);
        // Destination access is tested without throwing; only when it is missing does the origin
        // check run and throw, so either side sees the transfer.
        if (!(await _sites.ForAsync(actor, ct)).AllowsWarehouse(transfer.ToWarehouseId))
            await _sites.RequireWarehouseAsync(actor, transfer.FromWarehouseId, ct);
        return (await ToDtosAsync([transfer], ct))[0];
    }

    internal async Task<TransferDto> GetTransferAsync(Guid id, CancellationToken ct)
    {
        var transfer = await RequireTransferAsync(id, ct);
        return (await ToDtosAsync([transfer], ct))[0];
    }

    /// <summary>Envía mercancía de una bodega a otra. Descuenta el origen; el destino se carga al recibirla.</summary>
    public async Task<TransferDto> SendTransferAsync(Actor actor, TransferRequest r, CancellationToken ct = default, bool fromIntegration = false)
    {
        actor.Require("inventory.transfers");
        // Sending requires access to the origin warehouse only.
        await _sites.RequireWarehouseAsync(actor, r.FromWarehouseId, ct);
        // Validation runs before the transaction starts, so an empty or unexplained request never
        // allocates a number.
        ValidateSend(r);
        // The transaction returns only the id; the transfer is reloaded after it completes, to
        // build the DTO.
        var transferId = await _tx.RunAsync(async () => (await SendCoreAsync(actor, r, fromIntegration, ct)).Id, ct);
        var t = await RequireTransferAsync(transferId, ct);
        return (await ToDtosAsync([t], ct))[0];
    }

    /// <summary>Validaciones del envío: productos y el concepto que explica el traslado.</summary>
    private static void ValidateSend(TransferRequest r)
    {
        if (r.Lines.Count == 0)
        {
            throw new AppException(AppErrorKind.Validation, "transfer.empty", "Agregue al menos un producto.");
        }

        if (string.IsNullOrWhiteSpace(r.Notes))
        {
            throw new AppException(AppErrorKind.Validation, "transfer.concept_required", "Escriba el concepto del traslado: por qué se envía la mercancía.");
        }
    }

    /// <summary>Crea, consigna el despacho y descuenta el origen. Dentro del contrato de concurrencia.</summary>
    private async Task<StockTransfer> SendCoreAsync(Actor actor, TransferRequest r, bool fromIntegration, CancellationToken ct)
    {
        // The seller is resolved against the origin warehouse before the transfer number is
        // allocated.
        var seller = await TransferSellerAsync(r.SellerId, r.FromWarehouseId, true, fromIntegration, ct);
        var number = await _numbers.NextAsync(SeriesKind.Transfer, ct);
        var transfer = new StockTransfer(number, r.FromWarehouseId, r.ToWarehouseId, _clock.UtcNow, r.Notes, actor.UserId);
        // With no seller, both the seller id and name are stored as null.
        transfer.SetSentSeller(seller?.Id, seller?.Name);
        // Lines are dispatched before the transfer is added to the store.
        await DispatchTransferLinesAsync(r, transfer, actor, ct);
        _data.Add(transfer);
        _audit.Add(new AuditEntry(_clock.UtcNow, "inventory.transfer_sent", actor.UserId, null, actor.Terminal,
            seller == null ? number : number + " · despacha " + seller.Name));
        // The save runs inside the transaction opened by SendTransferAsync.
        await _uow.SaveChangesAsync(ct);
        return transfer;
    }
}
