/*
 * Registers and lists inventory adjustments, and holds helpers that the purchase side of the
 * service also uses: warehouse labels, the default warehouse, validation of additional taxes,
 * syncing of withholding vouchers, and DTO mapping. An adjustment is applied inside a transaction,
 * then reloaded by its new id and mapped together with the user names. Several helpers narrow
 * results to the caller's sites through sites.ForAsync. Warehouse names get a branch suffix only
 * when the business has more than one branch.
 */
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
        RegisterAdjustmentAsync(actor, new FullAdjustmentRequest(
            request.Cause, request.Notes, null,
            request.Lines.Select(l => new FullAdjustmentLineInput(l.ProductId, l.QuantityDelta)).ToList()), ct);

    /// <para>Registro de ajuste. Los movimientos de inventario (Ledger) nacen aquí en este módulo.</para>
    public async Task<AdjustmentDto> RegisterAdjustmentAsync(
        Actor actor, FullAdjustmentRequest request, CancellationToken ct = default)
    {
        // The apply step runs inside tx.RunAsync, so its writes are committed as a unit. The
        // reload below happens only after it has returned the new id.
        var id = await tx.RunAsync(() => ApplyAdjustmentAsync(actor, request, ct), ct);
        // Reloading the stored row lets the DTO show the saved number, lines and costs rather than
        // the request's values. The null-forgiving operator assumes the committed adjustment is
        // found.
        var adjustment = await data.FirstOrDefaultAsync(data.Query<Domain.Inventory.InventoryAdjustment>().Where(a => a.Id == id), ct);
        return ToDto(adjustment!, await UserNamesAsync(ct));
    }

    /// <para>Almacén por omisión del usuario: el principal si su alcance lo incluye, si no el de venta
    /// de la primera de sus sedes con algún almacén activo.</para>
    internal async Task<Guid> DefaultWarehouseForAsync(Actor actor, CancellationToken ct)
    {
        var main = await reference.DefaultWarehouseIdAsync(ct);
        var scope = await sites.ForAsync(actor, ct);
        // A scope with a null branch list is treated here like one that allows the main warehouse,
        // so the main warehouse is returned.
        if (scope.AllowsWarehouse(main) || scope.Branches is null)
            return main;
        // Branches are tried in the order the scope lists them. The first branch with any active
        // warehouse supplies its sales warehouse.
        foreach (var branch in scope.Branches)
            if (await data.AnyAsync(data.Query<Warehouse>()
                    .Where(w => w.BranchId == branch && w.IsActive), ct))
                return await reference.SalesWarehouseIdAsync(branch, ct);
        // Reached when no listed branch has an active warehouse, including when the list is empty.
        return main;
    }

    /// <para>Sedes cuyo inventario puede consultar el usuario: todas si tiene permiso sobre otros almacenes.</para>
    async Task<SiteFilter> StockSitesAsync(Actor actor, CancellationToken ct) =>
        actor.Has("inventory.other-warehouses") ? SiteFilter.All(data) : await sites.ForAsync(actor, ct);

    /// <para>Listado de ajustes recientes.</para>
    public async Task<IReadOnlyList<AdjustmentDto>> GetAdjustmentsAsync(
        Actor actor, int take, CancellationToken ct = default)
    {
        // scope.Of restricts the listing to the caller's sites. Rows come newest first.
        var scope = await sites.ForAsync(actor, ct);
        var rows = await data.ListAsync(scope.Of(data.Query<Domain.Inventory.InventoryAdjustment>())
            .OrderByDescending(a => a.OccurredUtc)
            .Take(Math.Clamp(take, 1, 500)), ct);
        // User names are loaded once and shared by every row.
        var users = await UserNamesAsync(ct);
        return rows.Select(a => ToDto(a, users)).ToList();
    }

    /// <summary>
    /// The stored reason is cast to AdjustmentCause. Null notes and unknown users become empty
    /// strings, and lines are ordered by LineNo.
    /// </summary>
    static AdjustmentDto ToDto(
        Domain.Inventory.InventoryAdjustment a, Dictionary<Guid, string> users) =>
        new(a.Id, a.Number, a.OccurredUtc, (AdjustmentCause)a.Reason, a.Notes ?? "", users.GetValueOrDefault(a.UserId, ""),
            a.Lines.OrderBy(l => l.LineNo)
                .Select(l => new AdjustmentLineDto(l.ProductCode, l.ProductName, l.QuantityDelta, l.UnitCost))
                .ToList());


    /// <para>Nombres de los almacenes, cada uno con su sede cuando el negocio tiene más de una —
    /// en una sola el nombre del almacén basta y no se repite.</para>
    async Task<Dictionary<Guid, string>> WarehouseLabelsAsync(List<Guid> ids, CancellationToken ct)
    {
        // Only the requested ids are loaded. Ids with no stored warehouse are absent from the
        // result.
        var warehouses = await data.ListAsync(data.Query<Warehouse>().Where(w => ids.Contains(w.Id)), ct);
        // All branches are loaded, because the suffix depends on how many branches exist.
        var branches = (await data.ListAsync(data.Query<Lanverex.Domain.Inventory.Branch>(), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        // A suffix is added only when there is more than one branch, the branch is found, and its
        // name differs from the warehouse name ignoring case. For example, "Centro" in branch
        // "centro" stays "Centro", while "Bodega" in branch "Norte" becomes "Bodega · Norte".
        return warehouses.ToDictionary(w => w.Id,
            w => branches.Count > 1 && branches.TryGetValue(w.BranchId, out var branch)
                && !string.Equals(branch, w.Name, StringComparison.OrdinalIgnoreCase) ? $"{w.Name} · {branch}" : w.Name);
    }

    /// <para>Catálogo de causas para el formulario de ajuste.</para>
    public static string CauseLabel(AdjustmentCause cause) => cause switch
    {
        AdjustmentCause.Shrinkage => "Merma",
        AdjustmentCause.Damage => "Daño",
        AdjustmentCause.Expiration => "Vencimiento",
        AdjustmentCause.InternalConsumption => "Consumo interno",
        AdjustmentCause.PhysicalCount => "Conteo físico",
        _ => "Otro"
    };

    /// <summary>
    /// A missing product throws a NotFound error with code product.not_found instead of returning
    /// null.
    /// </summary>
    internal async Task<Product> RequireProductAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<Product>().Where(p => p.Id == id), ct)
        ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");

    /// <summary>Valida los impuestos adicionales de una línea de compra y que el producto los tenga activos.</summary>
    static void ValidateAdditionalTaxes(FullPurchaseLineInput line, Product product)
    {
        // Per-unit taxes must not be negative. The ultra-processed percentage must be at least 0
        // and below 100, so 100 is rejected.
        if (line.LiquorTaxPerUnit < 0 || line.SugaryDrinkTaxPerUnit < 0
            || line.UltraProcessedTaxPercent is < 0 or >= 100)
            throw new AppException(AppErrorKind.Validation, "purchase.extra_tax",
                $"Revise los impuestos adicionales de {product.Name}.");

        // The checks run in the order ICL, IBUA, ICUI. A line with several disabled taxes reports
        // only the first of them.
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
        // Unlike WarehouseLabelsAsync, this loads every warehouse and adds the suffix even when
        // the branch name matches the warehouse name.
        var branches = (await data.ListAsync(data.Query<Domain.Inventory.Branch>(), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        var warehouses = await data.ListAsync(data.Query<Warehouse>(), ct);
        return warehouses.ToDictionary(w => w.Id, w =>
            branches.Count > 1 && branches.TryGetValue(w.BranchId, out var branch) ? $"{w.Name} · {branch}" : w.Name);
    }

    /// <summary>Mantiene al día los avisos de retención que nacen de la compra.</summary>
    internal async Task SyncWithholdingVouchersAsync(PurchaseEntry entry, Guid userId, CancellationToken ct)
    {
        // Returns before reading any business data when WithholdingVouchers.Applies is false.
        if (!WithholdingVouchers.Applies) return;
        var tz = (await reference.BusinessAsync(ct)).TimeZoneId;
        // now is read once, so the local date and the timestamp passed to SyncAsync describe the
        // same instant. The date is local to the business's time zone.
        var now = clock.UtcNow;
        await WithholdingVouchers.SyncAsync(data, entry,
            DateOnly.FromDateTime(clock.ToLocal(now, tz)), now, userId, ct);
    }

    /// <summary>
    /// A net unit cost of zero or less falls back to UnitCost. The warehouse label is null when the
    /// entry has no warehouse or its id is not in the dictionary.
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
            Corrections: e.CorrectionCount, CorrectedUtc: e.LastCorrectedUtc,
            ControlNumber: e.ControlNumber,
            Payments: e.EffectivePayments.Select(ToPaymentDto).ToList(),
            OnAccount: e.OnAccount);

    /// <summary>
    /// The stored payment method is cast to PayMethod.
    /// </summary>
    static PurchasePaymentDto ToPaymentDto(PurchasePayment p) => new((PayMethod)p.Method, p.Amount);

    /// <summary>Composición de una entrada para mostrarla: el encabezado, los productos, el proveedor
    /// y la orden de origen cuando la entrada viene de una.</summary>
    public sealed record ComposedPurchase(
        PurchaseEntry Entry,
        IReadOnlyList<Product> Products,
        Supplier? Supplier,
        PurchaseOrder? Order);

    /// <summary>
    /// Plain stock row with init-only properties. The text fields default to empty strings rather
    /// than null.
    /// </summary>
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
