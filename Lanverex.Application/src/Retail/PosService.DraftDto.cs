using Lanverex.Application.Abstractions;
using Lanverex.Countries;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>Servicio de punto de venta: borradores (cestas) y cobro de ventas.</summary>
public sealed partial class PosService
{
    /// <summary>Reconstruye la respuesta completa de un borrador para la interfaz.</summary>
    public async Task<DraftDto> ToDtoAsync(SaleDraft draft, CancellationToken ct)
    {
        // Business settings decide whether loyalty figures are shown. The country pack supplies
        // the bill denominations for cash suggestions.
        var business = await _reference.BusinessAsync(ct);
        var pack = await _reference.CountryAsync(ct);
        var (lines, products, taxes) = await LoadLinesAsync(draft, ct);
        // Pricing applies coupons and promotions. Its total drives the cash suggestions and the
        // reference currency amount.
        var priced = await PriceAsync(draft, lines, products, taxes, ct);
        var calc = priced.Calc;
        var customer = await _data.FindAsync<Customer>(draft.CustomerId, ct);
        var available = await AvailableAtRegisterAsync(draft.RegisterId, products.Values, ct);

        // One row per line, matched by position with the priced lines. The shown discount is the
        // line's whole discount: its own, the promotion's and its share of the total discount.
        DraftLineDto ToLineDto(SaleDraftLine l, int i)
        {
            var p = products[l.ProductId];
            var c = calc.Lines[i];
            var promo = priced.Promo.Lines[i];
            var tax = taxes[p.TaxRateId];
            return new DraftLineDto(l.Id, l.ProductId, p.Code,
                l.PresentationName is { } presentation ? $"{p.Name} {presentation}" : p.Name,
                p.Unit, (SellBy)p.SaleMode, l.Quantity, l.UnitPrice, l.ListPrice,
                (DiscountType)l.DiscountKind, l.DiscountValue, c.Gross, c.LineDiscount + c.TotalDiscountShare, c.Total,
                tax.Code, tax.Percent, l.Factor, p.TracksSerials, l.SerialList, l.Note, l.IsCourtesy,
                p.ImageFile is not null, CatalogService.ImageVersion(p), c.LiquorTax, promo.Promotion,
                promo.PromotionDiscount, promo.CouponDiscount, p.AsksPrice, available.GetValueOrDefault(p.Id));
        }

        // Counted products add their quantity; a weighed or measured line counts as one item.
        decimal LineUnits(SaleDraftLine l) => products[l.ProductId].SaleMode == SaleMode.Unit ? l.Quantity : 1m;

        var dtoLines = lines.Select(ToLineDto).ToList();
        var priceListName = draft.PriceListId is Guid lid
            ? await _data.FirstOrDefaultAsync(_data.Query<PriceList>().Where(x => x.Id == lid).Select(x => x.Name), ct)
            : null;
        // With no customer or a final consumer, balance, credit and advances all stay zero and the
        // store is not queried.
        var balance = customer is not null && !customer.IsFinalConsumer ? await CustomerBalanceAsync(customer.Id, ct) : 0m;
        // A null from CreditAvailable is shown as zero. Unlimited credit is sent as its own flag.
        var creditAvailable = customer is null || customer.IsFinalConsumer ? 0m : customer.CreditAvailable(balance) ?? 0m;
        var advanceBalance = customer is not null && !customer.IsFinalConsumer
            ? await AdvanceService.BalanceAsync(_data, AdvanceParty.Customer, customer.Id, ct)
            : 0m;
        var quoteNumber = draft.QuoteId is Guid qid
            ? await _data.FirstOrDefaultAsync(_data.Query<Quote>().Where(q => q.Id == qid).Select(q => q.Number), ct)
            : null;
        // Referencia en otra moneda calculada con la tasa de este borrador.
        var currency = await ReferenceTotalAsync(draft, calc.Total, ct);
        // With no reference currency the view shows an amount of zero at rate 1. The coupon
        // message is sent only when the draft holds a coupon. Loyalty points and point value are
        // zero when loyalty is off.
        return new DraftDto(draft.Id, draft.Status == DraftStatus.Held, draft.HoldLabel, draft.UpdatedUtc, draft.CustomerId,
            customer?.Name ?? "Consumidor final", customer?.DocumentNumber ?? "222222222222", dtoLines,
            (DiscountType)draft.TotalDiscountKind, draft.TotalDiscountValue, calc.Gross, calc.Discount, calc.Base, calc.Tax, calc.Total,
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

    /// <summary>Stock on hand of the products in the register's sales warehouse; products that do
    /// not track stock are left out (no limit to show).</summary>
    private async Task<Dictionary<Guid, decimal?>> AvailableAtRegisterAsync(Guid registerId, IEnumerable<Product> products,
        CancellationToken ct)
    {
        var tracked = products.Where(p => p.TrackStock).Select(p => p.Id).ToList();
        var register = await _data.FindAsync<Domain.Cash.CashRegister>(registerId, ct);
        if (tracked.Count == 0 || register is null) return new();
        var warehouse = await _reference.SalesWarehouseOrNullAsync(register.BranchId, ct);
        if (warehouse is null) return new();
        var levels = await _data.ListAsync(_data.Query<Domain.Inventory.StockLevel>()
            .Where(l => l.WarehouseId == warehouse && tracked.Contains(l.ProductId)), ct);
        return tracked.ToDictionary(id => id, id => (decimal?)levels.Where(l => l.ProductId == id).Sum(l => l.Quantity));
    }

    /// <summary>Where a draft is being sold (register, session, branch) with the audited amount and
    /// items, for the audit entries of the changes made to it.</summary>
    private async Task<AuditContext> DraftAuditAsync(SaleDraft draft, IReadOnlyList<AuditItem>? items, CancellationToken ct,
        decimal? amount = null)
    {
        var place = await AuditPlaces.ForSessionAsync(_data, draft.CashSessionId, ct);
        return place.Context(amount: amount, items: items);
    }
}
