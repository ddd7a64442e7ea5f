/*
 * Tests for layaways, quotes, customer import, gift cards and vouchers, their ledger posting, and
 * document voids. Every service is built over the single `_store` instance, so each test checks
 * results by querying stock, receipts, cards, sales and journal lines back from it. `TillAsync`
 * builds the full till chain (reference data, inventory, catalog, cash, POS and commercial
 * services) and leaves an open cash session and a draft with two units of one product. The tests
 * that need no till build only the services they use.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Tests;

/// <summary>The commercial side: layaways, gift cards, document voids.</summary>
public sealed class CommercialTests
{
    /// <summary>
    /// xUnit creates a new test-class instance per test, so each test gets a fresh store.
    /// </summary>
    private readonly Store _store = new();

    /// <summary>
    /// The clerk holds every permission the till, layaway, gift-card, quote and stock flows below
    /// need. The import test swaps the permissions for `customers.manage` alone.
    /// </summary>
    private static readonly Actor Clerk = new(Guid.NewGuid(), "ANA", new HashSet<string>
        { "inventory.manage", "products.create", "sales.create", "cash.close", "sales.layaways", "giftcards.manage", "sales.quotes" }, "T1", 0);

    /// <summary>
    /// Unlike `TillAsync`, this registers no country pack; the ledger and stock-void tests use it.
    /// </summary>
    private ReferenceData Reference() => new(_store, _store, null!, new CountryRegistry([]));

    private InventoryService Inventory() => new(_store, _store, _store, new Numbers(), _store, _store, Reference(), new SiteScope(_store));

    /// <summary>A till with an open session, a 2.500 product with 10 in stock and a draft holding two of it.</summary>
    private async Task<(CommercialService Commercial, PosService Pos, Guid RegisterId, Guid DraftId)> TillAsync()
    {
        var reference = new ReferenceData(_store, _store, null!, new CountryRegistry([new Lanverex.Countries.Colombia.ColombiaPack()]));
        var inventory = new InventoryService(_store, _store, _store, new Numbers(), _store, _store, reference, new SiteScope(_store));
        var catalog = new CatalogService(_store, _store, _store, _store, null!, inventory, reference, null!, null!,
            new NullLabelScaleGateway(), _store, new SiteScope(_store));
        var tax = new TaxRate("IVA19", "IVA 19%", TaxKind.Iva, 19m);
        var category = new Category("GRANOS");
        var branch = new Branch("01", "Principal", true);
        var register = new CashRegister("C1", "Caja 1", branch.Id);
        var warehouse = new Warehouse("PRINCIPAL", branch.Id, true);
        _store.Add(tax);
        _store.Add(category);
        _store.Add(new UnitOfMeasure("UND", "Unidad", false, 0));
        _store.Add(branch);
        _store.Add(register);
        _store.Add(warehouse);
        _store.Add(Customer.CreateFinalConsumer());
        // Product p1 sells at 2.500 with a cost of 1.000 and barcode 7701234, which the draft uses
        // below to find it.
        await catalog.SaveProductAsync(new SaveProductRequest("p1", "Arroz", category.Id, "UND", SellBy.Unit, tax.Id,
            2500m, 1000m, true, true, false, ["7701234"]), Clerk, null);
        // A purchase of 10 at 1.000 gives the stock that sales and layaways draw from.
        await inventory.RecordAsync(_store.Query<Product>().Single(), warehouse.Id, MovementType.Purchase, 10m, 1000m, "C-1", null, null, Clerk.UserId, default);
        var numbers = new Numbers();
        var guard = new AuthorizationGuard(_store, _store);
        var cash = new CashService(_store, _store, _store, numbers, _store, _store, guard, reference, new NoModules());
        var pos = new PosService(_store, _store, _store, numbers, _store, _store, guard, reference, catalog, inventory, cash,
            new Lanverex.Application.Fiscal.FiscalIssuer(_store, _store, new NoModules(), reference),
            new OperationKeys(_store, _store, _store, _store), new FiscalDeviceService(_store, _store, _store));
        var commercial = new CommercialService(_store, _store, _store, numbers, _store, _store, guard, reference, catalog, pos, inventory);
        await cash.OpenAsync(Clerk, new OpenSessionRequest(register.Id, 50_000));
        var draft = await pos.GetOrCreateDraftAsync(Clerk, register.Id);
        // Two units by barcode: the draft totals 2 × 2.500 = 5.000, the figure the payment tests
        // work against.
        await pos.AddItemAsync(Clerk, draft.Id, new AddItemRequest("7701234", null, 2));
        return (commercial, pos, register.Id, draft.Id);
    }

    [Fact]
    public async Task A_layaway_paid_in_parts_is_delivered_as_a_sale_only_once_paid()
    {
        var (commercial, pos, registerId, draftId) = await TillAsync();
        var customer = new Customer(DocumentType.CedulaCiudadania, "1020304050", "LUISA PEREZ", null, null, null);
        _store.Add(customer);
        await pos.SetCustomerAsync(Clerk, draftId, new SetCustomerRequest(customer.Id));

        // A layaway opened with a 2.000 payment leaves 3.000 owing, so completing it is refused
        // with `layaway.balance`.
        var layaway = await commercial.CreateLayawayFromDraftAsync(Clerk, draftId,
            new CreateLayawayRequest(null, new ReceivePaymentRequest(registerId, PayMethod.Cash, 2_000m)));
        var unpaid = await Assert.ThrowsAsync<AppException>(() => commercial.CompleteLayawayAsync(Clerk, layaway.Id, registerId));
        // Paying the remaining 3.000 brings the total paid to 5.000, the draft total, so
        // completion now succeeds.
        layaway = await commercial.PayLayawayAsync(Clerk, layaway.Id, new ReceivePaymentRequest(registerId, PayMethod.Cash, 3_000m));
        var sale = await commercial.CompleteLayawayAsync(Clerk, layaway.Id, registerId);

        Assert.Equal("layaway.balance", unpaid.Code);
        Assert.Equal(5_000m, sale.Total);
        // Stock drops from 10 to 8 only once, at completion, and each of the two layaway payments
        // left its own receipt.
        Assert.Equal(8m, _store.Query<StockLevel>().Single().Quantity);
        Assert.Equal(2, _store.Query<CashReceipt>().Count(r => r.Purpose == ReceiptPurpose.LayawayPayment));
        Assert.Equal(LayawayStatus.Completed, _store.Query<Layaway>().Single().Status);
    }

    [Fact]
    public async Task A_quote_is_found_by_its_customers_name_in_lower_case()
    {
        var (commercial, pos, _, draftId) = await TillAsync();
        var customer = new Customer(DocumentType.CedulaCiudadania, "1020304050", "Luisa Perez", null, null, null);
        _store.Add(customer);
        await pos.SetCustomerAsync(Clerk, draftId, new SetCustomerRequest(customer.Id));
        // The quote is saved from the draft after the customer is set on it, so it carries her
        // name.
        var quote = await commercial.SaveQuoteFromDraftAsync(Clerk, draftId, new SaveQuoteRequest(QuoteType.Quote, null, null));

        // The search term has surrounding spaces and is lower case, yet it finds "Luisa Perez".
        var found = await commercial.GetQuotesAsync(false, " luisa ");

        Assert.Equal(quote.Id, Assert.Single(found).Id);
    }

    [Fact]
    public async Task Importing_a_customer_whose_number_another_holds_under_another_document_type_adds_them()
    {
        var maria = new Customer(DocumentType.CedulaCiudadania, "52345678", "MARIA PEREZ", null, null, null);
        _store.Add(maria);
        // The sheet holds one row with the same number as MARIA but under the "CE" document type.
        var customers = new CustomerService(_store, _store, _store, _store,
            new Sheet(new CustomerSheetRow(2, "CE", "52345678", "JOHN SMITH", null!, null!, null!, null)), null!, _store);

        // The stream is empty because `Sheet` ignores it and returns its fixed rows.
        var result = await customers.ImportAsync(Clerk with { Permissions = new HashSet<string> { "customers.manage" } }, Stream.Null, "clientes.csv");

        // The row creates a new customer instead of updating MARIA, whose type and name are
        // unchanged.
        Assert.Equal((1, 0), (result.Created, result.Updated));
        Assert.Equal((DocumentType.CedulaCiudadania, "MARIA PEREZ"), (maria.DocumentType, maria.Name));
    }

    /// <summary>
    /// Returns the rows it was built with, whatever content or file name it receives; the template
    /// is empty.
    /// </summary>
    private sealed class Sheet(params CustomerSheetRow[] rows) : ICustomerSpreadsheet
    {
        public Task<IReadOnlyList<CustomerSheetRow>> ReadAsync(Stream content, string fileName, CancellationToken ct = default) =>
            Task.FromResult<IReadOnlyList<CustomerSheetRow>>(rows);
        public byte[] Template() => [];
    }

    [Fact]
    public async Task A_gift_card_cannot_pay_past_its_balance()
    {
        var (commercial, pos, registerId, draftId) = await TillAsync();
        await commercial.IssueGiftCardAsync(Clerk, new IssueGiftCardRequest(GiftCardType.GiftCard, 4_000m, null, null, "REGALO1",
            new ReceivePaymentRequest(registerId, PayMethod.Cash, 4_000m)));

        // The draft's 5.000 exceeds the card's 4.000 balance. The code is sent lower case with
        // spaces and still matches REGALO1, so the refusal is about the balance.
        var refused = await Assert.ThrowsAsync<DomainException>(() => pos.CheckoutAsync(Clerk, draftId,
            new CheckoutRequest([new PaymentInput(PayMethod.GiftCard, 5_000m, GiftCardCode: " regalo1 ")])));

        Assert.Equal("giftcard.balance", refused.Code);
        // The refusal leaves the balance at 4.000 and records no sale.
        Assert.Equal(4_000m, _store.Query<GiftCard>().Single().Balance);
        Assert.Empty(_store.Query<Sale>());
    }

    [Fact]
    public async Task The_bono_tile_redeems_the_bono_typed_as_its_reference_and_refuses_an_unknown_code()
    {
        var (commercial, pos, registerId, draftId) = await TillAsync();
        await commercial.IssueGiftCardAsync(Clerk, new IssueGiftCardRequest(GiftCardType.Voucher, 30_000m, null, null, "BONO30",
            new ReceivePaymentRequest(registerId, PayMethod.Cash, 30_000m)));

        // A voucher is matched through the payment's `Reference`, not `GiftCardCode`; an unknown
        // reference is refused with `giftcard.not_found`.
        var unknown = await Assert.ThrowsAsync<AppException>(() => pos.CheckoutAsync(Clerk, draftId,
            new CheckoutRequest([new PaymentInput(PayMethod.Voucher, 5_000m, Reference: "BONO99")])));
        // The lower-case, space-padded reference still matches BONO30, and 5.000 is redeemed:
        // 30.000 − 5.000 = 25.000.
        await pos.CheckoutAsync(Clerk, draftId, new CheckoutRequest([new PaymentInput(PayMethod.Voucher, 5_000m, Reference: " bono30 ")]));

        Assert.Equal("giftcard.not_found", unknown.Code);
        Assert.Equal(25_000m, _store.Query<GiftCard>().Single().Balance);
    }

    [Fact]
    public async Task A_gift_card_paid_in_cash_is_posted_once_by_its_receipt_with_no_promotion_expense()
    {
        var (commercial, _, registerId, _) = await TillAsync();
        await commercial.IssueGiftCardAsync(Clerk, new IssueGiftCardRequest(GiftCardType.GiftCard, 30_000m, null, null, "REGALO1",
            new ReceivePaymentRequest(registerId, PayMethod.Cash, 30_000m)));

        // The posting window runs from a day before to a day after the store's current time, so it
        // covers the issue just made.
        await new LedgerService(_store, _store, Reference(), _store, _store).PostAsync(_store.UtcNow.AddDays(-1), _store.UtcNow.AddDays(1), default);

        var lines = _store.Query<JournalEntry>().SelectMany(e => e.Lines).ToList();
        // The net credit on this account equals the card's 30.000 exactly, so the issue was posted
        // once and not doubled.
        Assert.Equal(30_000m, lines.Where(l => l.Account == "270595").Sum(l => l.Credit - l.Debit));
        Assert.Equal(30_000m, lines.Where(l => l.Account == "110505" && l.Detail.Contains("REGALO1")).Sum(l => l.Debit));
        Assert.DoesNotContain(lines, l => l.Account == "523560");
    }

    [Fact]
    public async Task Voiding_an_adjustment_puts_the_stock_back_once()
    {
        // Built directly, without the catalog service, because only stock movements matter here.
        var product = new Product("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 500m, 0m, true);
        var warehouse = new Warehouse("PRINCIPAL", Guid.NewGuid(), true);
        _store.Add(product);
        _store.Add(warehouse);
        var inventory = Inventory();
        var voids = new DocumentVoidService(_store, _store, _store, _store, _store, new AuthorizationGuard(_store, _store), inventory);
        // Stock of 10 at a unit cost of 100.
        await inventory.RecordAsync(product, warehouse.Id, MovementType.Purchase, 10m, 100m, "C-1", null, null, Clerk.UserId, default);
        // A damage adjustment of −3 leaves 7 in stock.
        var adjustment = await inventory.RegisterAdjustmentAsync(Clerk, new FullAdjustmentRequest(AdjustmentCause.Damage, "roto", warehouse.Id,
            [new FullAdjustmentLineInput(product.Id, -3m)]));

        var request = new VoidDocumentRequest(VoidKind.Adjustment, adjustment.Id, " error ");
        // The void trims the reason, puts the 3 units back to reach 10 again, and its movement
        // carries the cost of 100.
        var voided = await voids.VoidAsync(Clerk, request);

        Assert.Equal("error", voided.Reason);
        Assert.Equal(10m, _store.Query<StockLevel>().Single().Quantity);
        Assert.Equal(100m, _store.Query<StockMovement>().Last().UnitCost);
        // Voiding the same adjustment again is refused with `void.already`, so stock cannot be
        // returned twice.
        Assert.Equal("void.already", (await Assert.ThrowsAsync<AppException>(() => voids.VoidAsync(Clerk, request))).Code);
    }
}
