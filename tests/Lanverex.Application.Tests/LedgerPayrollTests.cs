using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Tests;

public class LedgerPayrollTests
{
    private readonly Store _store = new();
    private readonly AccountingAccountsDto _accounts = new();
    private readonly Actor _owner = new(Guid.NewGuid(), "DUEÑA", new HashSet<string> { "accounting.export", "reports.view" }, "CAJA 1", 0);

    private ReferenceData Reference() => new(_store, _store, null!, new CountryRegistry([]));
    private LedgerService Ledger() => new(_store, _store, Reference(), _store, _store);

    private static Product Product() => new("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 119000, 60000, true);

    private Sale Sale(DateTime issuedUtc)
    {
        var sale = new Sale(SaleKind.Sale, "F-1", issuedUtc, Guid.NewGuid(), Guid.NewGuid(), _owner.UserId, "ANA",
            Guid.NewGuid(), "CLIENTE", "900123");
        sale.AddLine(Product(), new TaxRate("01", "IVA 19", TaxKind.Vat, 19), 1, 119000,
            new CalcLineResult(119000, 0, 0, 119000, 100000, 19000), unitCost: 60000);
        sale.AddCashPayment(119000, 120000);
        return sale;
    }

    private (decimal Debit, decimal Credit) On(JournalEntry entry, string account) =>
        (entry.Lines.Where(l => l.Account == account).Sum(l => l.Debit), entry.Lines.Where(l => l.Account == account).Sum(l => l.Credit));

    [Fact]
    public async Task A_sale_and_a_purchase_post_balanced_entries_on_the_accounts_of_the_rules()
    {
        var purchase = new PurchaseEntry("C-1", _store.UtcNow, "PROVEEDOR", "800456", "FAC-9", null, _owner.UserId);
        purchase.AddLine(Product(), 10, 5000);

        await Ledger().PostAsync(new LedgerBatch { Sales = [Sale(_store.UtcNow)], Purchases = [purchase] }, default);

        var entries = _store.Query<JournalEntry>().ToList();
        Assert.Equal(2, entries.Count);
        Assert.All(entries, e => Assert.Equal(e.Lines.Sum(l => l.Debit), e.Lines.Sum(l => l.Credit)));
        var sale = entries.Single(e => e.Source == LedgerSource.Sale);
        Assert.Equal((119000m, 0m), On(sale, _accounts.Cash));
        Assert.Equal((0m, 100000m), On(sale, _accounts.Sales));
        Assert.Equal((0m, 19000m), On(sale, _accounts.Vat));
        Assert.Equal((60000m, 0m), On(sale, _accounts.CostOfSales));
        Assert.Equal((0m, 60000m), On(sale, _accounts.Inventory));
        var bought = entries.Single(e => e.Source == LedgerSource.Purchase);
        Assert.Equal((50000m, 0m), On(bought, _accounts.Inventory));
        Assert.Equal((0m, 50000m), On(bought, _accounts.Cash));
    }

    [Fact]
    public async Task A_cash_out_debits_its_concepts_account_and_credits_cash()
    {
        var movement = new CashMovement(Guid.NewGuid(), CashMovementType.Out, 15000, "Aseo", _owner.UserId, "ANA", _store.UtcNow);
        movement.SetConcept(new CashConcept("Aseo", CashMovementType.Out, "519525", false), null, null);

        await Ledger().PostAsync(new LedgerBatch { CashMovements = [movement] }, default);

        var entry = _store.Query<JournalEntry>().Single();
        Assert.Equal((15000m, 0m), On(entry, "519525"));
        Assert.Equal((0m, 15000m), On(entry, _accounts.Cash));
        Assert.All(entry.Lines, l => Assert.Equal("Salida de efectivo: Aseo", l.Detail));
    }

    [Fact]
    public async Task A_document_dated_inside_the_closed_period_posts_on_the_first_open_day()
    {
        var ledger = Ledger();
        await ledger.CloseThroughAsync(_owner, new DateOnly(2026, 11, 30));

        await ledger.PostAsync(new LedgerBatch { Sales = [Sale(new DateTime(2026, 11, 20, 10, 0, 0, DateTimeKind.Utc))] }, default);

        Assert.Equal(new DateOnly(2026, 12, 1), _store.Query<JournalEntry>().Single().Date);
    }

    [Fact]
    public async Task Year_close_moves_income_and_expenses_to_the_profit_of_the_year()
    {
        var ledger = Ledger();
        await ledger.PostAsync(new LedgerBatch { Sales = [Sale(new DateTime(2025, 6, 1, 15, 0, 0, DateTimeKind.Utc))] }, default);
        foreach (var line in _store.Query<JournalEntry>().SelectMany(e => e.Lines).ToList())
            _store.Add(line);

        var dto = await new YearCloseService(_store, _store, _store, _store, Reference(), ledger).CloseAsync(_owner, 2025);

        var close = _store.Query<JournalEntry>().Single(e => e.Source == LedgerSource.YearClose);
        Assert.Equal((100000m, 0m), On(close, _accounts.Sales));
        Assert.Equal((0m, 60000m), On(close, _accounts.CostOfSales));
        Assert.Equal((0m, 40000m), On(close, YearCloseService.ProfitAccount));
        Assert.Equal(40000m, dto.Result);
        Assert.Equal(new DateOnly(2025, 12, 31), await ledger.ClosedThroughAsync());
    }
}
