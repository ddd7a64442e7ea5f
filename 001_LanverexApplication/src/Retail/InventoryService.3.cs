using System.Linq.Expressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Product = Lanverex.Domain.Catalog.Product;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
    /// <summary>Registro de ajuste.</summary>
    public Task<AdjustmentDto> RegisterAdjustmentAsync(Actor actor, AdjustmentRequest request, CancellationToken ct = default) =>
        RegisterAdjustmentAsync(actor, new AdjustmentRequest3(
            request.Cause, request.Notes, null,
            request.Lines.Select(l => new AdjustmentLineInput3(l.ProductId, l.QuantityDelta)).ToList()), ct);

    /// <para>Registro de ajuste. Los movimientos de inventario (Ledger) nacen aquí en este módulo.</para>
    public async Task<AdjustmentDto> RegisterAdjustmentAsync(
        Actor actor, AdjustmentRequest3 request, CancellationToken ct = default)
    {
        // An empty adjustment is rejected before any product lookup or number request.
        if (request.Lines.Count == 0)
            throw new AppException(AppErrorKind.Validation, "adjustment.empty", "El ajuste debe incluir líneas.");

        var userId = actor.UserId ?? Guid.Empty;
        var products = new Dictionary<Guid, Domain.Catalog.Product>();
        foreach (var line in request.Lines)
        {
            var product = await RequireProductAsync(line.ProductId, ct);
            // The product action check runs once per distinct product. The category check below
            // still runs for every line.
            if (!products.ContainsKey(product.Id))
            {
                // Only NegativeSaleMode.Allow maps to the Allow action. Every other mode is
                // checked as Block.
                var allow = product.NegativeSaleMode == NegativeSaleMode.Allow
                    ? ProductNegativeAction.Allow
                    : ProductNegativeAction.Block;
                await actor.EnforceProductActionAsync(allow, product.Id, dxu.Query<ProductAccess>(), ct);
            }
            actor.EnforceCategory(product.CategoryId);
            products[product.Id] = product;
        }

        // The number is requested only after every product has been found and authorized.
        var number = await dxu.NextNumberAsync(await dya.CompanyIdAsync(ct), "ADJ", ct);
        var lines = new List<InventoryAdjustmentLine>();
        var counter = 0;
        var now = dxz.UtcNow;

        // Agrupa por producto y almacén para procesar cada uno una sola vez.
        var groups = request.Lines
            .Select((input, index) => new { input, product = products[input.ProductId] })
            .GroupBy(x => new { Product = x.product, x.input.WarehouseId });

        // Grouping uses the Product instance as part of the key. This works because every line
        // gets the same instance from the products dictionary, so repeated lines for one product
        // and warehouse fall into one group. The group's order follows each key's first appearance
        // in the request.
        foreach (var group in groups)
        {
            var product = group.Key;
            var context = await LocateAsync(product.Product.Id, group.Key.WarehouseId, ct);
            var stock = context.Stock;

            foreach (var item in group)
            {
                var serials = item.input.Serials ?? new List<string>();
                // Serials are required only on outgoing lines (negative delta) of serial-tracked
                // products. Incoming lines may omit them.
                if (product.Product.TracksSerials && serials.Count == 0 && item.input.QuantityDelta < 0)
                    throw new AppException(AppErrorKind.Validation, "serial.required",
                        $"{product.Product.Name} exige indicar los seriales de la salida.");

                // The line counter runs across groups, so numbering follows grouped order rather
                // than request order. Lines A, B, A become A=1, A=2, B=3.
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

                // The flag passed per serial is true only for a positive delta, so a zero delta
                // counts as outgoing. A product without serial tracking that receives serials
                // fails the whole adjustment, although its level was already adjusted above;
                // nothing is saved until SaveAsync.
                if (product.Product.TracksSerials)
                    foreach (var serial in serials)
                        await stock.UpsertSerialAsync(context.Warehouse.Id, product.Product.Id, serial, item.input.QuantityDelta > 0, userId, now, ct);
                else if (serials.Count > 0)
                    throw new AppException(AppErrorKind.Validation, "serial.unsupported", $"{product.Product.Name} no usa seriales.");

                // A lot code that is null or blank after trimming is silently ignored, even for
                // lot-tracked products.
                if (product.Product.TracksLots && item.input.LotCode?.Trim() is { Length: > 0 } lotCode)
                    await stock.ApplyLotAsync(context.Warehouse.Id, product.Product.Id, lotCode, item.input.LotExpiresOn,
                        item.input.QuantityDelta, Money.Round(product.Product.Cost), now, ct);
            }

            // Each product and warehouse pair gets only one movement, holding the sum of its
            // lines. Deltas of -2 and +5 record a single movement of +3, while stock levels were
            // already changed line by line.
            await stock.AppendMovementAsync(new InventoryMovement
            {
                CompanyId = await dya.CompanyIdAsync(ct),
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

            // The alert check reads on-hand after this group's movement, at the same timestamp
            // used for the adjustment.
            if (stock.NeedsStockAlert(product.Product, await stock.OnHandAsync(context.Warehouse.Id, product.Product.Id, now, ct)))
                await dxu.EnqueueAsync(actor.AccountId, "stock-alert", new StockAlertPayload(context.Warehouse.Id, product.Product.Id), null, ct);
        }

        var adjustment = new Domain.Inventory.InventoryAdjustment
        {
            CompanyId = await dya.CompanyIdAsync(ct),
            Number = number,
            OccurredUtc = now,
            Reason = request.Cause.ToAdjustmentReason(),
            Notes = request.Notes?.Trim(),
            UserId = userId,
            Lines = lines
        };
        dxu.Add(adjustment);
        // Header and lines are persisted in one save. Nothing before this call writes the
        // adjustment itself.
        await dxu.SaveAsync(ct);

        var users = await UserNamesAsync(ct);
        return ToDto(adjustment, users);
    }

    /// <para>Almacén por omisión del usuario: el principal si su alcance lo incluye, si no el de venta
    /// de la primera de sus sedes con algún almacén activo.</para>
    internal async Task<Guid> DefaultWarehouseForAsync(Actor actor, CancellationToken ct)
    {
        var main = await dya.DefaultWarehouseIdAsync(ct);
        var scope = await dyb.ForAsync(actor, ct);
        // The main warehouse wins when the scope allows it or when the scope lists no branches.
        if (scope.AllowsWarehouse(main) || scope.Branches is null)
            return main;
        // Branches are tried in scope order. The first one with an active warehouse supplies its
        // sales warehouse.
        foreach (var branch in scope.Branches)
            if (await dxu.AnyAsync(dxu.Query<Warehouse>()
                    .Where(w => w.BranchId == branch && w.IsActive), ct))
                return await dya.SalesWarehouseIdAsync(branch, ct);
        // If no branch in scope has an active warehouse, this falls back to the main warehouse
        // even though the scope did not allow it.
        return main;
    }

    /// <para>Sedes cuyo inventario puede consultar el usuario: todas si tiene permiso sobre otros almacenes.</para>
    async Task<SiteFilter> StockSitesAsync(Actor actor, CancellationToken ct) =>
        actor.Has("inventory.other-warehouses") ? SiteFilter.All(dxu) : await dyb.ForAsync(actor, ct);

    /// <para>Listado de ajustes recientes.</para>
    public async Task<IReadOnlyList<AdjustmentDto>> GetAdjustmentsAsync(
        Actor actor, int take, CancellationToken ct = default)
    {
        var scope = await dyb.ForAsync(actor, ct);
        // The requested count is clamped to 1..500, so 0 yields one row and 1000 yields 500.
        var rows = await dxu.ListAsync(scope.Of(dxu.Query<Domain.Inventory.InventoryAdjustment>())
            .OrderByDescending(a => a.OccurredUtc)
            .Take(Math.Clamp(take, 1, 500)), ct);
        var users = await UserNamesAsync(ct);
        return rows.Select(a => ToDto(a, users)).ToList();
    }

    /// <summary>
    /// A user id missing from the names map shows as an empty name.
    /// </summary>
    static AdjustmentDto ToDto(
        Domain.Inventory.InventoryAdjustment a, Dictionary<Guid, string> users) =>
        new(a.Id, a.Number, a.OccurredUtc, a.Reason, a.Notes, users.GetValueOrDefault(a.UserId, ""),
            a.Lines.OrderBy(l => l.LineNo)
                .Select(l => new AdjustmentLineDto(l.ProductCode, l.ProductName, l.QuantityDelta))
                .ToList());

    /// <para>Kárdex de un producto, cada movimiento con el saldo después.</para>
    public async Task<IReadOnlyList<KardexEntryDto>> GetKardexAsync(
        Actor actor, Guid productId, int take, CancellationToken ct = default)
    {
        await RequireProductAsync(productId, ct);
        var scope = await dyb.ForAsync(actor, ct);
        // The count is clamped to 10..2000, so asking for 5 still returns up to 10 movements.
        var rows = await dxu.ListAsync(scope.Of(dxu.Query<InventoryMovement>())
            .Where(m => m.ProductId == productId)
            .OrderByDescending(m => m.OccurredUtc)
            .Take(Math.Clamp(take, 10, 2000)), ct);
        // El ordenamiento de toma es descendente y la lista se devuelve al revés: de más antiguo a
        // más reciente es como lleva luego el saldo acumulado.
        rows.Reverse();

        var users = await UserNamesAsync(ct);
        var warehouses = await WarehouseLabelsAsync(
            rows.Select(m => m.WarehouseId).Distinct().ToList(), ct);

        // The running balance starts at zero at the oldest fetched movement and adds every
        // warehouse in scope. With more movements than were taken, it sums only the window and is
        // not the on-hand stock.
        decimal balance = 0;
        var entries = new List<KardexEntryDto>();
        foreach (var m in rows)
        {
            balance += m.Quantity;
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

    /// <para>Nombres de los almacenes, cada uno con su sede cuando el negocio tiene más de una —
    /// en una sola el nombre del almacén basta y no se repite.</para>
    async Task<Dictionary<Guid, string>> WarehouseLabelsAsync(List<Guid> ids, CancellationToken ct)
    {
        var warehouses = await dxu.ListAsync(dxu.Query<Warehouse>().Where(w => ids.Contains(w.Id)), ct);
        var branches = (await dxu.ListAsync(dxu.Query<Lanverex.Domain.Inventory.Branch>(), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        // The branch is appended only when the business has more than one branch and its name
        // differs from the warehouse name ignoring case. "Bodega" in "Centro" gives "Bodega ·
        // Centro"; "Centro" in "centro" stays "Centro". The branch count covers all branches, not
        // just those of the listed warehouses.
        return warehouses.ToDictionary(w => w.Id,
            w => branches.Count > 1 && branches.TryGetValue(w.BranchId, out var branch)
                && !string.Equals(branch, w.Name, StringComparison.OrdinalIgnoreCase) ? $"{w.Name} · {branch}" : w.Name);
    }

    /// <para>Catálogo de causas para el formulario de ajuste.</para>
    public static string CauseLabel(AdjustmentCause cause) => cause switch
    {
        AdjustmentCause.Shrinkage => "Merma",
        AdjustmentCause.Damaged => "Daño",
        AdjustmentCause.Expired => "Vencimiento",
        AdjustmentCause.InternalUse => "Consumo interno",
        AdjustmentCause.Count => "Conteo físico",
        _ => "Otro"
    };

    /// <summary>
    /// An unknown id throws not-found, so one bad line stops an adjustment before anything is
    /// written.
    /// </summary>
    internal async Task<Product> RequireProductAsync(Guid id, CancellationToken ct) =>
        await dxu.FirstOrDefaultAsync(dxu.Query<Product>().Where(p => p.Id == id), ct)
        ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

    /// <summary>Valida los impuestos adicionales de una línea de compra y que el producto los tenga activos.</summary>
    static void ValidateAdditionalTaxes(PurchaseLineInput3 line, Product product)
    {
        // Per-unit taxes must be zero or more, and the percent must be in [0, 100), so 100 is
        // rejected.
        if (line.LiquorTaxPerUnit < 0 || line.SugaryDrinkTaxPerUnit < 0
            || line.UltraProcessedTaxPercent is < 0 or >= 100)
            throw new AppException(AppErrorKind.Validation, "purchase.extra_tax",
                $"Revise los impuestos adicionales de {product.Name}.");

        // Only the first disabled tax is reported, checked in the order ICL, IBUA, ICUI.
        var missing = line.LiquorTaxPerUnit > 0 && !product.HasLiquorTax ? "ICL"
            : line.SugaryDrinkTaxPerUnit > 0 && !product.HasSugaryDrinkTax ? "IBUA"
            : line.UltraProcessedTaxPercent > 0 && !product.HasUltraProcessedTax ? "ICUI"
            : null;
        if (missing is not null)
            throw new AppException(AppErrorKind.Validation, "purchase.extra_tax_disabled",
                $"{product.Name} no tiene activo el {missing}. Actívelo en el producto para registrarlo en la compra.");
    }

    /// <summary>Nombres de los almacenes, cada uno con su sede cuando hay más de una.</summary>
    async Task<Dictionary<Guid, string>> WarehouseNamesAsync(CancellationToken ct)
    {
        var branches = (await dxu.ListAsync(dxu.Query<Domain.Inventory.Branch>(), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        var warehouses = await dxu.ListAsync(dxu.Query<Warehouse>(), ct);
        // Unlike WarehouseLabelsAsync, this appends the branch even when it equals the warehouse
        // name.
        return warehouses.ToDictionary(w => w.Id, w =>
            branches.Count > 1 && branches.TryGetValue(w.BranchId, out var branch) ? $"{w.Name} · {branch}" : w.Name);
    }

    /// <summary>Mantiene al día los avisos de retención que nacen de la compra.</summary>
    internal async Task SyncWithholdingVouchersAsync(PurchaseEntry entry, Guid userId, CancellationToken ct)
    {
        // Returns without touching any voucher when withholding does not apply.
        if (!WithholdingVouchers.Applies) return;
        var tz = (await dya.BusinessAsync(ct)).TimeZoneId;
        var now = dxz.UtcNow;
        // The voucher date is the business's local date. At 02:00 UTC, a zone five hours behind
        // gives the previous calendar day.
        await WithholdingVouchers.SyncAsync(dxu, entry,
            DateOnly.FromDateTime(dxz.ToLocal(now, tz)), now, userId, ct);
    }

    /// <summary>
    /// The net unit cost falls back to the unit cost when it is not positive. The warehouse label
    /// is null when the entry has no warehouse or the id is not in the dictionary.
    /// </summary>
    static PurchaseDto ToDto(PurchaseEntry e, Dictionary<Guid, string> users,
        Dictionary<Guid, string> warehouses) =>
        new(e.Id, e.Number, e.OccurredUtc, e.SupplierName, e.SupplierTaxId, e.InvoiceReference, e.Notes, e.Total,
            users.GetValueOrDefault(e.UserId, ""),
            e.Lines.OrderBy(l => l.LineNo)
                .Select(l => new PurchaseLineDto(l.ProductCode, l.ProductName, l.Quantity, l.UnitCost,
                    l.Total, l.DiscountPercent, l.TaxPercent, l.TaxAmount,
                    l.NetUnitCost > 0 ? l.NetUnitCost : l.UnitCost,
                    l.LiquorTax, l.SugaryDrinkTax,
                    l.UltraProcessedTaxPercent, l.UltraProcessedTax,
                    l.PresentationName, l.Factor))
                .ToList(),
            e.OnCredit, e.DueOn,
            e.Subtotal, e.DiscountTotal, e.ChargesTotal, e.TaxTotal, e.RetentionTotal, e.Payable,
            e.Charges.Select(c => new PurchaseChargeDto(c.Description, c.Amount, c.TaxPercent, c.Tax, c.AddToCost)).ToList(),
            e.Retentions.Select(r => new PurchaseRetentionDto(r.ConceptId, r.Name, (RetentionType)r.Kind,
                r.RatePercent, r.Base, r.Amount)).ToList(),
            e.WarehouseId is { } wid ? warehouses.GetValueOrDefault(wid) : null,
            e.InvoiceDate, e.AdditionalTaxTotal,
            // Marca exclusiva del detalle: el historial la recibe de la lista.
            Listed: false,
            CorrectionCount: e.CorrectionCount, LastCorrectedUtc: e.LastCorrectedUtc,
            ControlNumber: e.ControlNumber,
            Payments: e.EffectivePayments.Select(ToPaymentDto).ToList(),
            OnAccount: e.OnAccount);

    /// <summary>Composición de una entrada para mostrarla: el encabezado, los productos, el proveedor
    /// y la orden de origen cuando la entrada viene de una.</summary>
    public sealed record ComposedPurchase(
        PurchaseEntry Entry,
        IReadOnlyList<Product> Products,
        Supplier? Supplier,
        PurchaseOrder? Order);

    public sealed class StockRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public Guid? CategoryId { get; init; }
        public string Unit { get; init; } = "";
        public decimal Cost { get; init; }
        public decimal Quantity { get; init; }
    }
}
