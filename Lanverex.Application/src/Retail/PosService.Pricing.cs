using Lanverex.Application.Abstractions;
using Lanverex.Countries;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class PosService
{
    /// <summary>El borrador después de aplicar promos y cupón: el total QUE EL CLIENTE PAGA.</summary>
    internal async Task<PricedDraft> PriceAsync(
        SaleDraft draft,
        IReadOnlyList<SaleDraftLine> lines,
        IReadOnlyDictionary<Guid, Product> products,
        IReadOnlyDictionary<Guid, TaxRate> taxes,
        CancellationToken ct,
        Discount? totalOverride = null)
    {
        var business = await _reference.BusinessAsync(ct);        // TZ del negocio: promos por día/hora en SU hora
        var rounding = (await _reference.CountryAsync(ct)).Profile.Rounding;
        var local = _clock.ToLocal(_clock.UtcNow, business.TimeZoneId);

        // Las promos se evalúan por SUCURSAL y solo si están vigentes. El cupón
        // se busca por SU id.
        var branch = await _catalog.BranchOfRegisterAsync(draft.RegisterId, ct);
        var rules = await _catalog.ActivePriceRulesAsync(branch, ct);
        Coupon? coupon = null;
        string? badCoupon = null;
        if (draft.CouponId is { } couponId)
        {
            coupon = await _data.FirstOrDefaultAsync(_data.Query<Coupon>().Where(c => c.Id == couponId), ct);
            if (coupon is null)
            {
                badCoupon = "El cupón ya no existe.";
            }
            else
            {
                // El límite «N por cliente» se cuenta con los canjes del cliente.
                var customer = await _data.FindAsync<Customer>(draft.CustomerId, ct);
                // Redemptions are counted only when the coupon sets a per-customer limit and the
                // customer exists. Otherwise zero is passed.
                var uses = coupon.MaxUsesPerCustomer is { } perCustomer && customer is not null
                    ? await _data.CountAsync(
                        _data.Query<CouponRedemption>()
                             .Where(r => r.CouponId == couponId && r.CustomerId == customer.Id), ct)
                    : 0;

                // The branch check runs first, so its message takes precedence over date or
                // use-limit reasons. A missing customer counts as a final consumer.
                badCoupon = coupon.CannotUseIn(branch)
                          ?? coupon.CannotUse(DateOnly.FromDateTime(local), customer?.IsFinalConsumer ?? true, uses);
            }
        }

        // An invalid coupon doesn't stop pricing. Its reason is handed to the engine instead.
        // The catalog price is the line's list price, the one the price rules work from.
        var promo = PromotionEngine.Apply(
            lines.Select(l =>
            {
                var p = products[l.ProductId];
                return new PromoLine(l.ProductId, p.CategoryId, p.BrandId, l.Quantity, l.UnitPrice, l.ListPrice, l.IsCourtesy);
            }).ToList(),
            rules, local, coupon, badCoupon, rounding);

        // Indexes promo.Lines by position, so it relies on the engine returning one line per input
        // line, in the same order. The promotion and the coupon join the line's own discount.
        var calcLines = lines.Select((l, i) => ToCalcLine(l, products[l.ProductId], taxes, promo.Lines[i].Total, rounding)).ToList();

        // An explicit override replaces the draft's total discount.
        var totals = SaleCalculator.Calculate(calcLines, totalOverride ?? draft.TotalDiscount, rounding);
        return new PricedDraft(totals, promo, coupon);
    }
}
