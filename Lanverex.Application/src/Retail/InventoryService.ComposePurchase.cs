/*
 * Builds an unsaved purchase entry from a request. It resolves the supplier, purchase order,
 * warehouse and branch, loads and checks each product, and validates charges, catalog retentions
 * and manual retentions. It then hands quantities, costs and taxes to PurchaseMath.Compute and
 * writes the per-line and overall results back into the entry. Finally it attaches payments and a
 * due date. The entry, products, supplier and order go back to the caller, which does the saving.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Compras con proveedor y orden de compra.
///
/// Los totales los calcula el núcleo (<see cref="PurchaseMath"/>); aquí se resuelven
/// proveedor, orden, bodega y productos, y se arma la entrada.
/// </summary>
public sealed partial class InventoryService
{
    /// <summary>Arma una compra sin persistirla ni abrir una transacción propia.</summary>
    public async Task<ComposedPurchase> ComposePurchaseAsync(Actor actor, FullPurchaseRequest request, string number, CancellationToken ct = default)
    {
        // An empty purchase is rejected before any lookup runs.
        if (request.Lines.Count == 0) throw new AppException(AppErrorKind.Validation, "purchase.empty", "Agregue al menos un producto.");
        Supplier? supplier = null;
        // A supplier given explicitly wins over the order's supplier below, and an unknown id
        // throws instead of falling back.
        if (request.SupplierId is { } sid) supplier = await data.FirstOrDefaultAsync(data.Query<Supplier>().Where(s => s.Id == sid), ct) ?? throw AppException.NotFound("supplier.not_found", "Proveedor no encontrado.");
        PurchaseOrder? order = null;
        if (request.PurchaseOrderId is { } oid)
        {
            order = await data.FirstOrDefaultAsync(data.Query<PurchaseOrder>().Where(o => o.Id == oid), ct) ?? throw AppException.NotFound("po.not_found", "Orden de compra no encontrada.");
            // This lookup has no throw, so a missing order supplier leaves supplier null and the
            // name falls back to the request's SupplierName.
            supplier ??= await data.FirstOrDefaultAsync(data.Query<Supplier>().Where(s => s.Id == order.SupplierId), ct);
        }
        // Warehouse precedence is the request, then the order's warehouse, then the actor's
        // default, and access is checked on whichever one is picked.
        var warehouseId = request.WarehouseId ?? order?.WarehouseId ?? await DefaultWarehouseForAsync(actor, ct);
        await access.RequireWarehouseAsync(actor, warehouseId, ct);
        var name = supplier?.Name ?? request.SupplierName ?? string.Empty;
        var entry = new PurchaseEntry(number, clock.UtcNow, name, supplier?.TaxId ?? request.SupplierTaxId, request.InvoiceReference, request.Notes, actor.UserId);
        // The branch is read only after the access check, so an unknown warehouse id is reported
        // as not found at this step.
        var branchId = await data.FirstOrDefaultAsync(data.Query<Warehouse>().Where(w => w.Id == warehouseId).Select(w => (Guid?)w.BranchId), ct) ?? throw AppException.NotFound("warehouse.not_found", "Bodega no encontrada.");
        entry.Link(supplier?.Id, order?.Id, warehouseId, branchId);
        entry.SetPosTicket(request.PosTicket);
        entry.SetControlNumber(request.ControlNumber);
        // A POS ticket always counts VAT as cost, even when VatAsCost is false.
        var includeVat = request.VatAsCost || request.PosTicket;
        // A product whose TaxRateId is not in this map gets a rate of 0 from GetValueOrDefault.
        var taxRates = (await data.ListAsync(data.Query<TaxRate>(), ct)).ToDictionary(t => t.Id, t => t.Percent);
        var products = new List<Product>();
        foreach (var l in request.Lines)
        {
            var p = await RequireProductAsync(l.ProductId, ct);
            if (!p.TrackStock) throw new AppException(AppErrorKind.Validation, "purchase.no_stock", $"{p.Name} no controla inventario.");
            products.Add(p);
        }
        var purchasePresentations = await PurchasePresentationsAsync(
            products.Select(p => p.Id).ToList(),
            request.Lines.Select(p => p.PresentationId).ToList(),
            ct);
        // products[i] matches request.Lines[i] because products were loaded in line order. A line
        // without its own VAT rate takes its product's.
        var lineTaxes = request.Lines.Select((l, i) => l.TaxPercent ?? taxRates.GetValueOrDefault(products[i].TaxRateId)).ToList();
        // Zero-amount charges are dropped before validation, so zero is ignored while a negative
        // amount is rejected.
        var charges = (request.Charges ?? []).Where(c => c.Amount != 0).ToList();
        if (charges.Any(c => string.IsNullOrWhiteSpace(c.Description) || c.Amount <= 0)) throw new AppException(AppErrorKind.Validation, "purchase.charge", "Cada recargo necesita una descripción y un valor positivo.");
        var concepts = new List<RetentionConcept>();
        // Distinct keeps a duplicated retention id from being applied twice.
        foreach (var rid in (request.RetentionIds ?? []).Distinct())
            concepts.Add(await data.FirstOrDefaultAsync(data.Query<RetentionConcept>().Where(r => r.Id == rid), ct) ?? throw AppException.NotFound("retention.not_found", "La retención no existe."));
        if (concepts.FirstOrDefault(static c => !c.IsActive) is { } inactive) throw new AppException(AppErrorKind.Validation, "retention.inactive", $"La retención {inactive.Name} está inactiva.");
        var businessTown = (await settings.BusinessAsync(ct)).TownCode;
        // A retention tied to a town applies only where the business is that town.
        if (concepts.FirstOrDefault(c => c.TownCode is not null && c.TownCode != businessTown) is { } wrongTown)
            throw new AppException(AppErrorKind.Validation, "retention.town", $"{wrongTown.Name} solo se practica cuando el proveedor y el negocio son del mismo municipio de esa retención.");
        if (request.TotalDiscount < 0) throw new AppException(AppErrorKind.Validation, "purchase.discount", "El descuento no puede ser negativo.");
        // Manual retentions with no rate and a blank name are ignored, not rejected.
        var manuals = (request.ManualRetentions ?? []).Where(m => m.RatePercent > 0 || !string.IsNullOrWhiteSpace(m.Name)).ToList();
        // A null Base passes this check, because null <= 0 is false. The stored base then falls
        // back to the tax or retention base further down.
        if (manuals.Any(m => string.IsNullOrWhiteSpace(m.Name) || m.RatePercent is < 0 or > 100 || m.Base <= 0)) throw new AppException(AppErrorKind.Validation, "purchase.retention", "Revise las retenciones: nombre, tarifa entre 0 y 100 y base positiva.");
        // This relies on the same index pairing of lines and products described above.
        for (var i = 0; i < request.Lines.Count; i++) ValidateAdditionalTaxes(request.Lines[i], products[i]);
        var math = request.Lines.Select((l, i) => new PurchaseMathLine(l.Quantity, l.UnitCost, l.DiscountPercent, lineTaxes[i], l.LiquorTaxPerUnit, l.SugaryDrinkTaxPerUnit, l.UltraProcessedTaxPercent)).ToList();
        var dtos = charges.Select(c => new PurchaseMathCharge(c.Amount, c.TaxPercent, c.AddToCost)).ToList();
        // Catalog retentions go first with their minimum base, then manual ones with their own
        // base. The result arrays are read back in this order below, so both lists must keep it.
        var totals = PurchaseMath.Compute(math, request.TotalDiscount, dtos,
            concepts.Select(c => new PurchaseMathRetention((RetentionType)c.Kind, c.RatePercent, c.MinBase))
                .Concat(manuals.Select(m => new PurchaseMathRetention(m.Kind, m.RatePercent, 0m, m.Base))).ToList(),
            includeVat, request.CostsIncludeVat);
        // The permission is checked before any line is added, and only when some line carries a
        // lot, an expiry date or serials.
        if (request.Lines.Any(l => l.ExpiresOn.HasValue || l.Serials is { Count: > 0 } || l.LotNumber != null)) actor.Require("catalog.manage");
        for (var i = 0; i < request.Lines.Count; i++)
        {
            var l = request.Lines[i];
            var lt = totals.Lines[i];
            // With VAT-inclusive costs the stored base cost comes from the computed gross. For
            // example, Gross 119 over Quantity 10 gives 11.9.
            var perBase = request.CostsIncludeVat && l.Quantity > 0 ? Math.Round(lt.Gross / l.Quantity, 4, MidpointRounding.AwayFromZero) : l.UnitCost;
            // Quantities are stored in base units. Two packs with factor 12 become 24 units, and a
            // line without a presentation uses factor 1.
            var factor = purchasePresentations[i]?.Factor ?? 1m;
            entry.AddLine(products[i], l.Quantity * factor, PerUnit(perBase, factor), l.LotNumber, l.ExpiresOn, l.Serials is { Count: > 0 } serials ? string.Join(',', serials) : null, purchasePresentations[i]?.Name, factor);
            // Lines are settled by their 1-based position, which works because AddLine just
            // appended them in request order. The discount combines the line's own discount with
            // its share of the global discount.
            entry.SettleLine(i + 1, l.DiscountPercent, lt.LineDiscount + lt.GlobalDiscount, lt.Base, lineTaxes[i], lt.Tax, PerUnit(lt.NetUnitCost, factor));
            entry.SettleAdditionalTaxes(i + 1, lt.LiquorTax, lt.SugaryDrinkTax, l.UltraProcessedTaxPercent, lt.UltraProcessedTax);
        }
        // Charge tax is rounded to 2 decimals here, so 100 at 19% gives 19.00. Retentions are
        // matched to totals.Retentions by index before zero amounts are filtered out, which keeps
        // catalog and manual entries aligned. VAT-kind retentions use the total tax as their base.
        entry.SetTotals(totals.LineDiscounts + totals.TotalDiscount, totals.Charges, totals.Tax,
            charges.Select(static c => new PurchaseCharge(c.Description, c.Amount, c.TaxPercent,
                    Math.Round(c.Amount * c.TaxPercent / 100m, 2, MidpointRounding.AwayFromZero), c.AddToCost))
               .ToList(),
            concepts.Select((c, i) => new PurchaseRetention(c.Id, c.Name, (int)c.Kind, c.RatePercent,
                    c.Kind == RetentionKind.Vat ? totals.Tax : totals.RetentionBase, totals.Retentions[i]))
               .Concat(manuals.Select((m, i) => new PurchaseRetention(Guid.Empty, m.Name.Trim(), (int)m.Kind, m.RatePercent,
                    m.Base ?? (m.Kind == RetentionType.Vat ? totals.Tax : totals.RetentionBase), totals.Retentions[concepts.Count + i])))
               .Where(r => r.Amount > 0).ToList(), includeVat, request.InvoiceDate);
        // Sin pagos detallados, una compra de contado se salda completa con el medio indicado.
        var payments = request.Payments is { Count: > 0 }
            ? request.Payments.Select(static p => new PurchasePayment((PaymentMethod)p.Method, p.Amount)).ToList()
            : !request.OnCredit ? [new PurchasePayment((PaymentMethod)(request.PaidWith ?? PayMethod.Cash), entry.Payable)] : [];
        // With no due date, the term is the supplier's credit days, or 30 days when there is no
        // supplier or its credit days are not positive.
        var due = request.DueOn ?? DateOnly.FromDateTime(clock.UtcNow).AddDays(supplier?.CreditDays > 0 ? supplier.CreditDays : 30);
        // Domain rule failures from SetPayments are turned into validation errors, keeping their
        // code and message.
        try { entry.SetPayments(payments, request.OnCredit, due); }
        catch (Lanverex.Domain.Common.DomainException e) { throw new AppException(AppErrorKind.Validation, e.Code, e.Message); }
        // Nothing has been persisted at this point. The caller gets the loaded entities along with
        // the entry so it can save them in its own transaction.
        return new ComposedPurchase(entry, products, supplier, order);
    }
}
