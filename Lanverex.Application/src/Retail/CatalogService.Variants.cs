/*
 * Builds or reconciles a product's variant children from one or two attribute value lists. It
 * checks edit rights and stock, turns the product into a variant template, and then compares the
 * wanted value combinations with the existing non-deleted children. Missing combinations become
 * new variants, inactive matches are rewritten, and combinations no longer wanted are updated
 * rather than deleted. Everything is saved once, and the fresh variant list is returned.
 */
using System.Linq.Expressions;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    // ----- variants -----

    public async Task<VariantMatrixDto> SetVariantMatrixAsync(Actor actor, Guid productId, VariantMatrixRequest request, CancellationToken ct = default)
    {
        RequireProductEdit(actor);
        var product = await RequireAsync(productId, ct);

        // The stock check runs only while the product is not yet a template, and any nonzero
        // quantity blocks it, negatives included.
        var hasStock = product.Kind != ProductKind.VariantTemplate
            && await db.AnyAsync(db.Query<StockLevel>().Where(s => s.ProductId == productId && s.Quantity != 0), ct);
        if (hasStock)
            throw AppException.Conflict("variant.has_stock", "El producto tiene existencias. Llévelas a cero antes de crear variantes.");

        product.MakeVariantTemplate(request.Attribute1, request.Values1, request.Attribute2, request.Values2);

        var existing = await db.ListAsync(
            db.Query<Product>().Where(p => p.ParentId == productId && p.DeletedUtc == null), ct);

        // With no second values, one null stands in, so Values1 {S, M} gives (S, null) and (M,
        // null); with {Red, Blue} it gives four pairs.
        var values2 = product.Values2.Count > 0 ? product.Values2.Select(v => v).ToList() : [(string?)null];
        var wanted = product.Values1.SelectMany(v1 => values2.Select(v2 => (v1, v2))).ToList();

        foreach (var (v1, v2) in wanted)
        {
            // Matching ignores case, and a null second value equals an empty one.
            var match = existing.FirstOrDefault(e =>
                string.Equals(e.Attribute1Value, v1, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.Attribute2Value ?? "", v2 ?? "", StringComparison.OrdinalIgnoreCase));

            if (match is null)
            {
                var variant = product.CreateVariant(v1, v2);
                // Throwing here skips SaveChangesAsync, so nothing from this call is saved.
                if (await db.AnyAsync(db.Query<Product>().Where(p => p.Code == variant.Code && p.DeletedUtc == null), ct))
                    throw AppException.Conflict("product.code_taken", $"Ya existe un producto con el código {variant.Code}.");
                db.Add(variant);
            }
            else if (!match.IsActive)
            {
                // Only inactive matches are rewritten; active ones are left unchanged.
                match.Update(match.Code, match.Name, match.CategoryId, match.Unit, match.SaleMode,
                    match.TaxRateId, match.Price, true, true, false);
            }
        }

        foreach (var stale in existing.Where(e => !wanted.Any(w =>
            string.Equals(e.Attribute1Value, w.v1, StringComparison.OrdinalIgnoreCase)
            && string.Equals(e.Attribute2Value ?? "", w.v2 ?? "", StringComparison.OrdinalIgnoreCase))))
        {
            stale.Update(stale.Code, stale.Name, stale.CategoryId, stale.Unit, stale.SaleMode,
                stale.TaxRateId, stale.Price, stale.TrackStock, false, false);
        }

        // A single save covers every add and update, and the result is re-read afterwards.
        await uow.SaveChangesAsync(ct);
        return await GetVariantsAsync(productId, ct);
    }
}
