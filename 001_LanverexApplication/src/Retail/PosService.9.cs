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
    public sealed record PricedDraft(SaleTotals Totals, PromoResult Promo, Coupon? Coupon);

    public async Task<PricedDraft> PriceAsync(
        SaleDraft draft,
        IReadOnlyList<SaleDraftLine> lines,
        Discount? totalOverride,
        IReadOnlyDictionary<Guid, Product> products,
        IReadOnlyDictionary<Guid, TaxRate> taxes,
        CancellationToken ct)
    {
        var business = await countries.BusinessAsync(ct);        // TZ del negocio: promos por día/hora en SU hora
        var rounding = (await countries.CountryAsync(ct)).Profile.Rounding;
        var local = clock.ToLocal(clock.UtcNow, business.TimeZoneId);

        // Las promos se evalúan por SUCURSAL y solo si están vigentes. El cupón
        // se busca por SU id.
        var branch = await usuario.BranchOfRegisterAsync(draft.RegisterId, ct);
        var rules = await usuario.ActivePriceRulesAsync(branch, ct);
        Coupon? coupon = null;
        string? badCoupon = null;
        if (draft.CouponId is { } couponId)
        {
            coupon = await store.FirstOrDefaultAsync(store.Query<Coupon>().Where(c => c.Id == couponId), ct);
            if (coupon is null)
            {
                badCoupon = "El cupón ya no existe.";
            }
            else
            {
                // El límite «N por cliente» se cuenta con los canjes del cliente.
                var customer = await store.FindAsync<Customer>(draft.CustomerId, ct);
                // Redemptions are counted only when the coupon sets a per-customer limit and the
                // customer exists. Otherwise zero is passed.
                var uses = coupon.MaxUsesPerCustomer is { } perCustomer && customer is not null
                    ? await store.CountAsync(
                        store.Query<CouponRedemption>()
                             .Where(r => r.CouponId == couponId && r.CustomerId == customer.Id), ct)
                    : 0;

                // The branch check runs first, so its message takes precedence over date or
                // use-limit reasons. A missing customer counts as a final consumer.
                badCoupon = coupon.CannotUseIn(branch)
                          ?? coupon.CannotUse(DateOnly.FromDateTime(local), customer?.IsFinalConsumer ?? true, uses);
            }
        }

        var conversion = await countries.PriceConversionAsync(draft.PriceListId, ct);   // tasa del día

        // An invalid coupon doesn't stop pricing. Its reason is handed to the engine instead.
        var promo = PromotionEngine.Apply(
            lines.Select(l => new PromoLine(l.ProductId, l.ComboId, l.Quantity, l.UnitPrice)).ToList(),
            rules, local, coupon, badCoupon, rounding);

        // Indexes promo.Lines by position, so it relies on the engine returning one line per input
        // line, in the same order. The promo discount is added on top of the line's own unit
        // discount.
        var calcLines = lines.Select((l, i) => new CalcLine(l.Quantity, l.UnitPrice,
            l.UnitDiscount + promo.Lines[i].UnitDiscount, l.IsService, l.TaxRateId, l.TaxRate)).ToList();

        // An explicit override replaces the draft's total discount.
        var totals = SaleCalculator.Calculate(calcLines, totalOverride ?? draft.TotalDiscount, rounding);
        return new PricedDraft(totals, promo, coupon);
    }
}
