using Lanverex.Application.Abstractions;
using Lanverex.Countries;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Servicio de punto de venta: borradores (cestas) y cobro de ventas.</summary>
public sealed partial class PosService
{
    /// <summary>Reconstruye la respuesta completa de un borrador para la interfaz.</summary>
    public async Task<DraftDto> ToDraftDtoAsync(SaleDraft draft, CancellationToken ct)
    {
        // Business settings decide whether loyalty figures are shown. The country pack supplies
        // the bill denominations for cash suggestions.
        var business = await _context.BusinessAsync(ct);
        var pack = await _context.CountryAsync(ct);
        var (lines, products, taxes) = await LoadLinesAsync(draft, ct);
        // Pricing applies coupons and promotions. Its total drives the cash suggestions and the
        // reference currency amount.
        var priced = await PriceAsync(draft, lines, products, taxes, ct);
        var calc = priced.Calc;
        var customer = await _store.FindAsync<Customer>(draft.CustomerId, ct);
        var available = await AvailableAtRegisterAsync(draft.RegisterId, products.Values, ct);
        var dtoLines = lines.Select(ToLineDto).ToList();
        var priceListName = draft.PriceListId is Guid lid
            ? await _store.FirstOrDefaultAsync(_store.Query<PriceList>().Where(x => x.Id == lid).Select(x => x.Name), ct)
            : null;
        // With no customer or a final consumer, balance, credit and advances all stay zero and the
        // store is not queried.
        var balance = customer is not null && !customer.IsFinalConsumer ? await CustomerBalanceAsync(customer.Id, ct) : 0m;
        // A null from CreditAvailable is shown as zero. Unlimited credit is sent as its own flag.
        var creditAvailable = customer is null || customer.IsFinalConsumer ? 0m : customer.CreditAvailable(balance) ?? 0m;
        var advanceBalance = customer is not null && !customer.IsFinalConsumer
            ? await AdvanceService.BalanceAsync(_store, AdvanceParty.Customer, customer.Id, ct)
            : 0m;
        var quoteNumber = draft.QuoteId is Guid qid
            ? await _store.FirstOrDefaultAsync(_store.Query<Quote>().Where(q => q.Id == qid).Select(q => q.Number), ct)
            : null;
        // Referencia en otra moneda calculada con la tasa de este borrador.
        var currency = await ReferenceTotalAsync(draft, calc.Total, ct);
        // With no reference currency the view shows an amount of zero at rate 1. The coupon
        // message is sent only when the draft holds a coupon. Loyalty points and point value are
        // zero when loyalty is off.
        return new DraftDto(draft.Id, draft.Status == DraftStatus.Hold, draft.HoldLabel, draft.UpdatedUtc, draft.CustomerId,
            customer?.Name ?? "Consumidor final", customer?.DocumentNumber ?? "222222222222", dtoLines,
            draft.TotalDiscountKind, draft.TotalDiscountValue, calc.Gross, calc.Discount, calc.Base, calc.Tax, calc.Total,
            lines.Sum(LineUnits), CashSuggestions.For(calc.Total, pack.Profile.Bills, 5),
            priceListName, creditAvailable, quoteNumber, draft.DiningOrderId, await DiningLabelAsync(draft.DiningOrderId, ct),
            calc.LiquorTax,
            priced.Coupon?.Code, priced.Promo.CouponDiscount, draft.CouponId == null ? null : priced.Promo.CouponMessage, priced.Promo.PromotionDiscount,
            business.LoyaltyEnabled && customer is not null && !customer.IsFinalConsumer ? customer.LoyaltyPoints : 0,
            business.LoyaltyEnabled ? business.LoyaltyPointValue : 0m, business.LoyaltyMinRedeem,
            advanceBalance,
            customer is not null && !customer.IsFinalConsumer && customer.UnlimitedCredit,
            customer?.CreditLimit ?? 0m,
            balance,
            customer?.IsFinalConsumer ?? true,
            currency?.Item1, currency?.Item2 ?? 0m, currency?.Item3 ?? 1m, currency?.Item4 ?? false,
            draft.PriceListId, draft.CustomerPending);
    }
}
