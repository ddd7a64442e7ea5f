/*
 * Drives the catalog and the till end to end over one in-memory Store: saving and finding a
 * product, checkout, coupons, returns, short payments, and the rule that refuses prices at a stale
 * exchange rate. DraftAsync builds a till with stock and a two-unit draft, and most tests start
 * from it. Tests that change the rate between requests call NextRequest and then Till again,
 * because Till wires its services from the current _reference, _catalog and _inventory fields.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Tests;

/// <summary>The catalog as the till reaches it, and the till's charge.</summary>
public sealed class CatalogPosTests
{
    private readonly Store _store = new();

    private ReferenceData _reference = null!;
    private InventoryService _inventory = null!;
    private CatalogService _catalog = null!;

    /// <summary>
    /// xUnit creates a fresh instance for each test, so the constructor builds the first request's
    /// services.
    /// </summary>
    public CatalogPosTests() => NextRequest();

    /// <summary>The services of one request, as the server scopes them: the rate read in an earlier one is not kept.</summary>
    private void NextRequest()
    {
        _reference = new ReferenceData(_store, _store, null!, new CountryRegistry([new Lanverex.Countries.Colombia.ColombiaPack()]));
        // The inventory is built before the catalog because CatalogService takes it as an
        // argument.
        _inventory = new InventoryService(_store, _store, _store, new Numbers(), _store, _store, _reference, new SiteScope(_store));
        _catalog = new CatalogService(_store, _store, _store, _store, null!, _inventory, _reference, null!, null!,
            new NullLabelScaleGateway(), _store, new SiteScope(_store));
    }

    private static readonly Actor Admin = new(Guid.NewGuid(), "ANA", new HashSet<string> { "products.create", "catalog.manage", "sales.create", "sales.hold", "cash.close" }, "T1", 0);

    private async Task<ProductDto> RiceAsync()
    {
        var tax = new TaxRate("IVA19", "IVA 19%", TaxKind.Iva, 19m);
        var category = new Category("GRANOS");
        _store.Add(tax);
        _store.Add(category);
        _store.Add(new UnitOfMeasure("UND", "Unidad", false, 0));
        // The tax, the category and the UND unit are stored first because the request refers to
        // them by id and code. The product gets price 2500 and barcode 7701234.
        return await _catalog.SaveProductAsync(new SaveProductRequest("p1", "Arroz", category.Id, "UND", SellBy.Unit, tax.Id,
            2500m, 1000m, true, true, false, ["7701234"]), Admin, null);
    }

    [Fact]
    public async Task A_saved_product_is_found_by_its_barcode_with_its_price_and_its_list_price()
    {
        var dto = await RiceAsync();
        var list = new PriceList("Mayorista");
        _store.Add(list);
        _store.Add(new ProductPrice(list.Id, dto.Id, 2200m));

        // The product saved as p1 is stored as P1, and the lowercase code still finds it.
        var found = Assert.Single(await _catalog.FindPosProductByCodeAsync("p1"));
        var match = await _catalog.ResolveCodeAsync("7701234", default);

        Assert.Equal((dto.Id, "P1", 2500m, 19m), (found.Id, found.Code, found.Price, dto.TaxPercent));
        // With the Mayorista list chosen, the sale price is the list's 2200 instead of the
        // product's 2500.
        Assert.Equal(2200m, await _catalog.SalePriceAsync(match!.Product, null, list.Id, default));
    }

    /// <summary>A till with an open cash session, a rice product with 10 in stock, and a draft holding two.</summary>
    private async Task<(PosService Pos, Guid DraftId, Guid ProductId, Guid WarehouseId)> DraftAsync()
    {
        var product = await RiceAsync();
        var branch = new Branch("01", "Principal", true);
        var register = new CashRegister("C1", "Caja 1", branch.Id);
        var warehouse = new Warehouse("PRINCIPAL", branch.Id, true);
        _store.Add(branch);
        _store.Add(register);
        _store.Add(warehouse);
        _store.Add(Customer.CreateFinalConsumer());
        // Ten units are bought into the warehouse before the draft exists, so the two added later
        // leave 8 after checkout.
        await _inventory.RecordAsync(_store.Query<Product>().Single(), warehouse.Id, MovementType.Purchase, 10m, 1000m, "C-1", null, null, Admin.UserId, default);
        var (pos, cash) = Till();
        await cash.OpenAsync(Admin, new OpenSessionRequest(register.Id, 50_000));
        var draft = await pos.GetOrCreateDraftAsync(Admin, register.Id);
        // The item is added by barcode with quantity 2, which at 2500 each makes a 5000 draft.
        await pos.AddItemAsync(Admin, draft.Id, new AddItemRequest("7701234", null, 2));
        return (pos, draft.Id, product.Id, warehouse.Id);
    }

    /// <summary>The till's and the cash's services over the store with this request's reference data.</summary>
    private (PosService Pos, CashService Cash) Till()
    {
        var numbers = new Numbers();
        var guard = new AuthorizationGuard(_store, _store);
        // Both services share one Numbers instance and one AuthorizationGuard.
        var cash = new CashService(_store, _store, _store, numbers, _store, _store, guard, _reference, new NoModules());
        var pos = new PosService(_store, _store, _store, numbers, _store, _store, guard, _reference, _catalog, _inventory, cash,
            new Lanverex.Application.Fiscal.FiscalIssuer(_store, _store, new NoModules(), _reference),
            new OperationKeys(_store, _store, _store, _store), new FiscalDeviceService(_store, _store, _store));
        return (pos, cash);
    }

    [Fact]
    public async Task A_checkout_seals_the_sale_takes_the_stock_and_keeps_the_payment_with_its_change()
    {
        var (pos, draftId, productId, warehouseId) = await DraftAsync();

        // 10000 is tendered against a 5000 total, so the stored payment keeps 5000 and gives 5000
        // in change.
        var sale = await pos.CheckoutAsync(Admin, draftId, new CheckoutRequest([new PaymentInput(PayMethod.Cash, 5_000m, 10_000m)]));

        Assert.Equal(5_000m, sale.Total);
        var stored = Assert.Single(_store.Query<Sale>());
        var payment = Assert.Single(stored.Payments);
        Assert.Equal((5_000m, 5_000m), (payment.Amount, payment.Change));
        Assert.Equal(8m, _store.Query<StockLevel>().Single(l => l.ProductId == productId && l.WarehouseId == warehouseId).Quantity);
        Assert.Equal(-2m, _store.Query<StockMovement>().Last().Quantity);
        Assert.Empty(_store.Query<SaleDraft>());
    }

    [Fact]
    public async Task A_checkout_with_a_used_up_coupon_sells_without_it_and_leaves_its_redemptions_unchanged()
    {
        var (pos, draftId, _, _) = await DraftAsync();
        var coupon = new Coupon("UNAVEZ15", "Una vez");
        coupon.Update("UNAVEZ15", "Una vez", CouponKind.Percent, 15, 0, null, null, 1, null, false, true);
        // The coupon is redeemed once before checkout, so it is already used up when the draft
        // asks for it.
        coupon.Redeem();
        _store.Add(coupon);
        await pos.SetCouponAsync(Admin, draftId, "UNAVEZ15");

        // The coupon is dropped instead of the sale being refused: the total stays 5000 and Uses
        // stays at 1.
        var sale = await pos.CheckoutAsync(Admin, draftId, new CheckoutRequest([new PaymentInput(PayMethod.Cash, 5_000m, 5_000m)]));

        Assert.Equal(5_000m, sale.Total);
        Assert.Null(_store.Query<Sale>().Single().CouponCode);
        Assert.Empty(_store.Query<CouponRedemption>());
        Assert.Equal(1, coupon.Uses);
    }

    [Fact]
    public async Task A_return_listing_the_same_line_twice_cannot_return_more_than_was_sold()
    {
        var (pos, draftId, _, _) = await DraftAsync();
        var sale = await pos.CheckoutAsync(Admin, draftId, new CheckoutRequest([new PaymentInput(PayMethod.Cash, 5_000m, 5_000m)]));
        var clerk = new Actor(Admin.UserId, "ANA", new HashSet<string> { "sales.void" }, "T1", 0);

        var refused = await Assert.ThrowsAsync<AppException>(() => pos.ReturnAsync(clerk, new ReturnRequest(sale.Id, "AVERIADO",
            [new ReturnLineInput(1, 2m), new ReturnLineInput(1, 2m)], PayMethod.Cash, RegisterId: _store.Query<CashRegister>().Single().Id)));

        Assert.Equal("return.too_much", refused.Code);
        Assert.DoesNotContain(_store.Query<Sale>(), s => s.Kind == SaleKind.Return);
    }

    /// <summary>Prices in dollars, converted with the BCV rate, and «No vender sin la tasa del día» on.</summary>
    private ExchangeRateType DollarPricesAtTheDayRate()
    {
        var business = new BusinessProfile("MI TIENDA", "900123456", "CO", "America/Bogota");
        var dollar = new ExchangeRateType("BCV", "Oficial", "USD", ExchangeRateSource.Manual, true);
        business.SetCurrencies("COP", "USD", dollar.Id, true, 0);
        _store.Add(business);
        _store.Add(dollar);
        // Tests add dated ExchangeRate rows for the rate type returned here.
        return dollar;
    }

    [Fact]
    public async Task With_no_selling_without_the_day_rate_a_checkout_at_yesterdays_rate_is_refused_with_the_notice()
    {
        var dollar = DollarPricesAtTheDayRate();
        // The only rate is two days old, so the checkout is refused and no sale is stored.
        _store.Add(new ExchangeRate(dollar.Id, DateTime.UtcNow.AddDays(-2), 4_000m, ExchangeRateSource.Manual, null, null));
        var (pos, draftId, _, _) = await DraftAsync();

        var refused = await Assert.ThrowsAsync<AppException>(() =>
            pos.CheckoutAsync(Admin, draftId, new CheckoutRequest([new PaymentInput(PayMethod.Cash, 20_000_000m, 20_000_000m)])));

        Assert.Equal("Los precios usan la tasa de un día anterior: cargue la de hoy en Configuración › Monedas y tasas.", refused.Message);
        Assert.Empty(_store.Query<Sale>());
    }

    [Fact]
    public async Task With_no_selling_without_the_day_rate_a_cart_begun_at_yesterdays_rate_is_charged_at_todays_once_entered()
    {
        var dollar = DollarPricesAtTheDayRate();
        _store.Add(new ExchangeRate(dollar.Id, DateTime.UtcNow.AddDays(-1), 48.50m, ExchangeRateSource.Manual, null, null));
        var (_, draftId, _, _) = await DraftAsync();
        // Today's rate of 52.10 arrives after the cart was started at yesterday's 48.50.
        // NextRequest drops the services that read the old rate.
        _store.Add(new ExchangeRate(dollar.Id, DateTime.UtcNow, 52.10m, ExchangeRateSource.Manual, null, null));
        NextRequest();

        var sale = await Till().Pos.CheckoutAsync(Admin, draftId, new CheckoutRequest([new PaymentInput(PayMethod.Cash, 260_500m, 260_500m)]));

        var stored = _store.Query<Sale>().Single();
        // The 2500 price is in dollars: 2500 × 52.10 = 130250 per unit and 260500 for two, where
        // yesterday's rate would have given 121250. The sale stores the rate used and the dollar
        // total of 5000.
        Assert.Equal((260_500m, 130_250m), (sale.Total, sale.Lines.Single().UnitPrice));
        Assert.Equal((52.10m, 5_000m), (stored.PriceRate, stored.ReferenceTotal));
    }

    [Fact]
    public async Task With_no_selling_without_the_day_rate_a_cart_held_at_yesterdays_rate_is_resumed_at_todays_once_entered()
    {
        var dollar = DollarPricesAtTheDayRate();
        _store.Add(new ExchangeRate(dollar.Id, DateTime.UtcNow.AddDays(-1), 48.50m, ExchangeRateSource.Manual, null, null));
        var (pos, draftId, _, _) = await DraftAsync();
        await pos.HoldAsync(Admin, draftId, new HoldRequest("Cliente"));
        _store.Add(new ExchangeRate(dollar.Id, DateTime.UtcNow, 52.10m, ExchangeRateSource.Manual, null, null));
        NextRequest();

        var resumed = await Till().Pos.ResumeAsync(Admin, draftId, _store.Query<CashRegister>().Single().Id);

        // A held cart is repriced the same way when it is resumed: 2 × 2500 × 52.10 = 260500.
        Assert.Equal((260_500m, 130_250m), (resumed.Total, resumed.Lines.Single().UnitPrice));
    }

    [Fact]
    public async Task A_checkout_paid_short_is_refused_and_leaves_stock_and_draft_alone()
    {
        var (pos, draftId, _, _) = await DraftAsync();

        // Paying 4000 of 5000 throws DomainException, not AppException.
        var refused = await Assert.ThrowsAsync<DomainException>(() =>
            pos.CheckoutAsync(Admin, draftId, new CheckoutRequest([new PaymentInput(PayMethod.Cash, 5_000m, 4_000m)])));

        Assert.Empty(_store.Query<Sale>());
        Assert.Single(_store.Query<SaleDraft>());
        // The one movement left is the purchase from DraftAsync, so no stock was taken.
        Assert.Single(_store.Query<StockMovement>());
    }
}
