using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Caso de uso del punto de venta: borradores (líneas + totales), modificador, cobro y anulación
/// con sus reglas de negocio y auditoría.
/// </summary>
public sealed partial class PosService
{
    private async Task<Guid?> RequireDiscountAuthorizationAsync(Actor actor, decimal percent, Guid? authorizationId, CancellationToken ct)
    {
        // Within the cashier's own limit and with the permission, no approval is needed and null
        // is returned; anything else needs a supervisor, and a null result is refused.
        if (percent <= actor.MaxDiscountPercent && actor.Has("sales.discount")) return null;

        return await _guard.RequireSupervisorAsync(actor, "sales.discount", authorizationId, "sales.discount", ct)
            ?? throw AppException.Forbidden("sale.discount_limit", "El descuento supera su límite.");
    }

    /// <summary>
    /// Reimpresión de un tiquete: libre para el cajero propietario dentro de la ventana inicial.
    /// Las copias, las reimpresiones fuera de esa ventana y las de otro usuario exigen
    /// «sales.reprint» con autorización de supervisor y quedan auditadas. No altera datos ni inventario.
    /// </summary>
    public async Task VerifySaleAsync(Actor actor, Guid saleId, bool copy,
                                      Guid? authorizationId, CancellationToken ct)
    {
        var head = await _data.FirstOrDefaultAsync(
                _data.Query<Sale>()
                    .Where(s => s.Id == saleId)
                    .Select(s => new { s.UserId, s.IssuedUtc, s.Number, s.CashSessionId, s.Total }),
                ct)
            ?? throw AppException.NotFound("sale.not_found", "Venta no encontrada.");

        var now = _clock.UtcNow;
        // Only a plain reprint by the issuing cashier within the window is free; copies always go
        // through authorization. The window boundary is inclusive.
        var freeReprint = !copy && head.UserId == actor.UserId
                          && head.IssuedUtc >= now - FirstPrintWindow;
        if (freeReprint)
            return;

        var supervisor = await _guard.RequireAsync(actor, "sales.reprint", authorizationId, "sales.reprinted", ct);

        var place = await AuditPlaces.ForSessionAsync(_data, head.CashSessionId, ct);
        _audit.Add(new AuditEntry(now, "sales.reprinted", actor.UserId, supervisor, actor.Terminal,
                $"Tiquete {head.Number}")
            .With(AuditPlaces.Context(place, sellerId: head.UserId, amount: head.Total,
                reference: $"Tiquete {head.Number}")));

        // Only the audit entry is persisted; the sale is not changed.
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>Descuento total sobre el subtotal de líneas (tope por usuario).</summary>
    public async Task<DraftDto> ApplyTotalDiscountAsync(Actor actor, Guid draftId,
                                                        TotalDiscountRequest r, CancellationToken ct)
    {
        var draft = await RequireDraftAsync(actor, draftId, ct);

        var discount = new Discount((DiscountKind)r.Type, r.Value);
        discount.Validate();

        Guid? reasonId = null;

        // Clearing the discount (None) skips pricing, authorization and audit.
        if (discount.Kind != DiscountKind.None)
        {
            var (lines, products, taxes) = await LoadLinesAsync(draft, ct);
            var priced = await PriceAsync(draft, lines, products, taxes, ct, discount);
            var gross = priced.Calc.Gross;
            var promoDiscount = priced.Promo.Lines.Sum(l => l.Total);
            // Promotion discounts are excluded, so only the manual part counts against the limit.
            // Example: gross 200, total discount 30, promotions 10 gives (30 - 10) * 100 / 200 =
            // 10.00 %. A zero gross gives 0 % instead of dividing by zero.
            var discountPercent = gross == 0m
                ? 0m
                : Math.Round((priced.Calc.Discount - promoDiscount) * 100m / gross, 2);
            var authId = await RequireDiscountAuthorizationAsync(
                actor,
                discountPercent,
                r.AuthorizationId,
                ct);
            reasonId = authId is null ? null : r.AuthorizationId;
            _audit.Add(new AuditEntry(_clock.UtcNow, "sales.discount", actor.UserId, authId,
                    actor.Terminal, $"Descuento total {Describe(discount)} ({discountPercent:0.##} %)")
                .With(await DraftAuditAsync(draft, null, ct, Math.Round(gross * discountPercent / 100m, 2))));
        }

        draft.SetTotalDiscount(discount, reasonId, _clock.UtcNow);
        await _uow.SaveChangesAsync(ct);
        return await ToDtoAsync(draft, ct);
    }
}
