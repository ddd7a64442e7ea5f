/*
 * Creates or updates a catalog product from a request, checking the caller's permission, the
 * referenced records, and that the code and barcodes are unique before the entity is touched. A
 * null id builds a new product. Otherwise the stored product is loaded, a price change is audited,
 * and the cost is replaced only while the product has no stock movements. Tracking flags, scale
 * key, optional taxes, price against cost and PLU are then checked on the updated entity, and each
 * failure throws before SaveChangesAsync runs. After saving, the label scales are asked to sync
 * and the product is read back as a DTO.
 */
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Scales;

namespace Lanverex.Application.Retail;

/// <summary>Catálogo: productos (precios, impuestos, costo).</summary>
public sealed partial class CatalogService
{
    public async Task<ProductDto> SaveProductAsync(SaveProductRequest r, Actor actor, Guid? id, CancellationToken ct = default)
    {
        // Creating requires "products.create", while editing requires "catalog.manage".
        actor.Require(id is null ? "products.create" : "catalog.manage");
        await EnsureReferencesAsync(r, ct);
        // The code is trimmed, upper-cased and stripped of accents, so " café " becomes "CAFE".
        // The duplicate check compares this form, ignoring the product itself and soft-deleted
        // rows.
        var code = Fields.WithoutAccents(r.Code.Trim().ToUpperInvariant());
        if (await Db.AnyAsync(Db.Query<Product>().Where(p => p.Code == code && p.Id != id && p.DeletedUtc == null), ct))
            throw AppException.Conflict("product.code_taken", $"Ya existe un producto con el código {code}.");
        // Presentation barcodes are checked together with the product's own, and a presentation
        // without one contributes an empty string.
        await EnsureBarcodesFreeAsync(r.Barcodes.Concat(r.Presentations?.Select(p => p.Barcode ?? "") ?? []).ToList(), id, ct);

        Product p;
        if (id is null)
        {
            // Categoría obligatoria para productos nuevos.
            if (r.CategoryId is null)
                throw new AppException(AppErrorKind.Validation, "product.category_required",
                    "Seleccione la categoría del producto.");
            p = new Product(r.Code, r.Name, r.CategoryId, r.Unit, (SaleMode)r.SellBy, r.TaxRateId, r.Price, r.Cost, r.TrackStock);
            // Update runs right after construction because only Update takes IsActive and
            // IsQuickAccess.
            p.Update(r.Code, r.Name, r.CategoryId, r.Unit, (SaleMode)r.SellBy, r.TaxRateId, r.Price, r.TrackStock, r.IsActive, r.IsQuickAccess);
            Db.Add(p);
        }
        else
        {
            p = await Db.FirstOrDefaultAsync(Db.Query<Product>().Where(x => x.Id == id), ct) ?? throw AppException.NotFound("product.not_found", "Producto no encontrado.");
            // The price is compared before Update overwrites it, so the audit text still has the
            // old value.
            if (p.Price != r.Price)
                Audit.Add(new AuditEntry(Clock.UtcNow, "catalog.price_changed", actor.UserId, null, actor.Terminal,
                    $"{p.Code} {p.Name}: {p.Price:N0} → {r.Price:N0}", null));
            // Sin categoría solo se admite si el producto ya carecía de ella (productos heredados).
            if (r.CategoryId is null && p.CategoryId is not null)
                throw new AppException(AppErrorKind.Validation, "product.category_required",
                    "Seleccione la categoría del producto.");
            p.Update(r.Code, r.Name, r.CategoryId, r.Unit, (SaleMode)r.SellBy, r.TaxRateId, r.Price, r.TrackStock, r.IsActive, r.IsQuickAccess);
            // Once any stock movement exists for the product, a different cost in the request is
            // ignored.
            if (p.Cost != r.Cost && !await Db.AnyAsync(Db.Query<StockMovement>().Where(m => m.ProductId == p.Id), ct))
                p.SetCost(r.Cost);
        }
        p.SetBarcodes(r.Barcodes);
        p.SetBrand(r.BrandId);
        p.SetIngredient(r.IsIngredient);
        p.SetAsksPrice(r.AsksPrice);
        // The flags are compared before UpdateExtras changes them. Only existing products with a
        // non-zero stock level are blocked, so new products skip the check.
        if ((p.TracksLots != r.TracksLots || p.TracksSerials != r.TracksSerials) && id is not null &&
            await Db.AnyAsync(Db.Query<StockLevel>().Where(s => s.ProductId == p.Id && s.Quantity != 0), ct))
            throw AppException.Conflict("product.tracking_with_stock",
                "No se puede cambiar el control de lotes o series de un producto con existencias. Llévelas a cero con un ajuste primero.");
        (string? plu, string? scaleKey) = r.SendToScale switch
        {
            null => (r.Plu, r.ScaleKey),
            true => await ScaleCodesAsync(p.Id, r.Code, r.Plu, r.ScaleKey, ct),
            false => (null, null)
        };
        // A null SendToScale keeps the request's PLU and key, true takes them from
        // ScaleCodesAsync, and false clears both. Numeric keys above 224 are rejected when any
        // active scale is SAT. Non-numeric keys skip this check.
        if (int.TryParse(scaleKey, out var key) && key > 224 &&
            (await Db.ListAsync(Db.Query<LabelScale>().Where(s => s.IsActive), ct)).Any(s => s.IsSat))
            throw new AppException(AppErrorKind.Validation, "product.scale_key",
                "La balanza SAT solo tiene teclas de 1 a 224. Elija otra tecla.");
        p.UpdateExtras(plu, r.MinStock, r.MaxStock, r.TracksLots, r.TracksSerials, r.WarrantyMonths);
        p.SetScaleKey(scaleKey);

        if (r.AdditionalTaxes is { } tax)
        {
            // Solo se aplica el opcional activado en Configuración: si no, el precio se calcularía con un
            // impuesto que no figura en los parámetros del negocio.
            var biz = await Biz.BusinessAsync(ct);
            // Only switching on a tax the product lacks is checked against the business settings.
            // The first disabled one is reported, in the order ICL, IBUA, ICUI.
            var rejected = tax.Liquor && !p.HasLiquorTax && !biz.LiquorTaxEnabled ? "ICL"
                : tax.SugaryDrink && !p.HasSugaryDrinkTax && !biz.SugaryDrinkTaxEnabled ? "IBUA"
                : tax.UltraProcessed && !p.HasUltraProcessedTax && !biz.UltraProcessedTaxEnabled ? "ICUI" : null;
            if (rejected is not null)
                throw new AppException(AppErrorKind.Validation, "product.extra_tax_disabled",
                    $"El {rejected} no está activo para el negocio. Actívelo en Configuración > Impuestos.");
            p.SetAdditionalTaxes(tax.Liquor, tax.LiquorPerUnit,
                tax.SugaryDrink, tax.SugaryDrinkPerUnit, tax.UltraProcessed, tax.UltraProcessedPercent);
        }

        // A tax rate that is missing counts as 0%.
        var rate = (await Db.FirstOrDefaultAsync(Db.Query<TaxRate>().Where(t => t.Id == p.TaxRateId), ct))?.Percent ?? 0m;
        // Los ingredientes, los de precio libre y los servicios no se validan contra el costo.
        if (!p.IsIngredient && !p.AsksPrice && p.Kind != ProductKind.Service &&
            PriceMath.IsBelowCost(p.Price, rate, p.Cost, p.HasLiquorTax ? p.LiquorTaxPerUnit : 0m))
            throw new AppException(AppErrorKind.Validation, "product.price_below_cost",
                $"El precio de venta queda por debajo del costo. El mínimo es {PriceMath.PriceForMargin(p.Cost, 0, rate, p.HasLiquorTax ? p.LiquorTaxPerUnit : 0m):N0}.");
        // When Presentations is null, SetPresentations is not called, so this method leaves the
        // existing presentations as they are.
        if (r.Presentations is not null)
            p.SetPresentations(r.Presentations.Select(p => (p.Id, p.Name, p.Factor, p.Price, p.Barcode, p.Purchase)));
        // The trimmed PLU must not belong to any other product.
        if (!string.IsNullOrWhiteSpace(plu) && await Db.AnyAsync(Db.Query<Product>().Where(x => x.Plu == plu.Trim() && x.Id != p.Id), ct))
            throw AppException.Conflict("product.plu_taken", $"El PLU {plu} ya pertenece a otro producto.");
        await UnitOfWork.SaveChangesAsync(ct);
        // El PLU al instante: la venta no debe esperar a la próxima vuelta entera de sincronización.
        if (plu is not null || r.SendToScale is false) labelScales.RequestSync();
        // The product is reloaded so the response reflects the saved state.
        return await GetProductAsync(p.Id, ct);
    }
}
