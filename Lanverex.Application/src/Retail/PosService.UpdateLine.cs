/*
 * Updates one line of a sale draft from a request that may carry a new quantity, a new unit price
 * and a discount. Each part is applied on its own, in that order. A partial quantity reduction, a
 * price change and a non-None discount each pass an authorization check and add an audit entry
 * with a draft snapshot. Changes are saved once at the end, and the draft is returned as a DTO.
 */
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    /// <summary>Cambia la cantidad de un renglon; si reduce, autoriza y audita la devolucion.</summary>
    public async Task<DraftDto> UpdateLineAsync(
        Actor actor, Guid draftId, Guid lineId, UpdateLineRequest r, CancellationToken ct)
    {
        var draft = await RequireDraftAsync(actor, draftId, ct);
        var line = draft.Line(lineId);
        var product = await RequireProductAsync(line.ProductId, ct);
        var now = _clock.UtcNow;

        // Only a partial reduction on a product not sold by weight needs approval. Increases, zero
        // and weight lines skip this block. Line.Quantity still holds the old value here because
        // SetQuantity runs later. For example, going from 5 to 2 audits 3 returned units at the
        // current unit price.
        if (r.Quantity is decimal newQty && newQty < line.Quantity && newQty > 0 && product.SaleMode != SaleMode.Weight)
        {
            var approver = await _guard.RequireAsync(
                actor, "sales.reduce-quantity", r.AuthorizationId, "sales.quantity_reduced", ct);
            var returned = line.Quantity - newQty;
            _audit.Add(new AuditEntry(
                now, "sales.quantity_reduced", actor.UserId, approver, actor.Terminal,
                $"{product.Code} {product.Name}: {line.Quantity:0.###} → {newQty:0.###}", null).With(
                await DraftAuditAsync(draft, [new(product.Code, product.Name, returned,
                    line.UnitPrice, Math.Round(returned * line.UnitPrice, 2))], ct)));
        }

        if (r.Quantity is decimal qty)
        {
            draft.SetQuantity(lineId, qty, product, now);
            await ApplyQuantityPriceAsync(draft, product, ct);
        }

        if (r.UnitPrice is decimal price && price != line.UnitPrice)
        {
            // A price above ListPrice needs sales.price-raise, and any other price needs
            // sales.price-change. AsksPrice products skip the check and audit with a null
            // approver.
            var step = price > line.ListPrice ? "sales.price-raise" : "sales.price-change";
            var approver = product.AsksPrice
                ? (Guid?)null
                : await _guard.RequireAsync(actor, step, r.AuthorizationId, "sales.price_change", ct);
            draft.SetPrice(lineId, price, r.AuthorizationId, now);
            // The last value is the saving against list price. With list 100, price 80 and
            // quantity 3 it is 60; a raise gives a negative value.
            _audit.Add(new AuditEntry(
                now, "sales.price_change", actor.UserId, approver, actor.Terminal,
                $"{product.Code} {product.Name}: {line.ListPrice:N0} → {price:N0}", null).With(
                await DraftAuditAsync(draft, [new(product.Code, product.Name, line.Quantity,
                    price, Math.Round(line.Quantity * price, 2))], ct, Math.Round((line.ListPrice - price) * line.Quantity, 2))));
        }

        if (r.DiscountType is { } discountType)
        {
            // A missing DiscountValue becomes 0 before Validate runs.
            var discount = new Discount((DiscountKind)discountType, r.DiscountValue.GetValueOrDefault());
            discount.Validate();
            Guid? approverId = null;
            if (discount.Kind != DiscountKind.None)
            {
                var percent = await LineDiscountPercentAsync(draft, lineId, discount, ct);
                var approver = await RequireDiscountAuthorizationAsync(actor, percent, r.AuthorizationId, ct);
                // The request's AuthorizationId is stored only when the discount check returned an
                // approver.
                approverId = approver is null ? null : r.AuthorizationId;
                // The audited amount is quantity × unit price × percent. For example, 2 × 50 at 10
                // % gives 10.00.
                _audit.Add(new AuditEntry(
                    now, "sales.discount", actor.UserId, approver, actor.Terminal,
                    $"{product.Code} {product.Name}: {Describe(discount)} ({percent:0.##} %)", null).With(
                    await DraftAuditAsync(draft, null, ct, Math.Round(
                        line.Quantity * line.UnitPrice * percent / 100, 2))));
            }
            // A None discount is still set, with a null approver and no audit entry.
            draft.SetLineDiscount(lineId, discount, approverId, now);
        }
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }
}
