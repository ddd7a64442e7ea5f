/*
 * Posts sales, purchases, cash movements and advances through LedgerService into journal entries
 * held in the in-memory store. Each account's debit and credit is then checked against the default
 * codes of a fresh AccountingAccountsDto. The common input is one sale of a single unit at
 * 119,000, with 19,000 tax and a cost of 60,000. The closing tests add period and year closes on
 * top of what was posted, and the last test follows a customer's running debt through a treasury
 * document.
 */
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Tests;

public class LedgerPayrollTests
{
    private readonly Store _store = new();
    /// <summary>
    /// A fresh DTO with its default account codes; the assertions expect the ledger to post to
    /// these.
    /// </summary>
    private readonly AccountingAccountsDto _accounts = new();
    /// <summary>
    /// A record, so the retention test can copy it with other permissions.
    /// </summary>
    private readonly Actor _owner = new(Guid.NewGuid(), "DUEÑA", new HashSet<string> { "accounting.export", "reports.view" }, "CAJA 1", 0);

    private ReferenceData Reference() => new(_store, _store, null!, new CountryRegistry([]));
    private LedgerService Ledger() => new(_store, _store, Reference(), _store, _store);

    /// <summary>
    /// Each call makes a new product with a fresh id, priced at 119,000 with a cost of 60,000.
    /// </summary>
    private static Product Product() => new("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 119000, 60000, true);

    private Sale Sale(DateTime issuedUtc)
    {
        var sale = new Sale(SaleKind.Sale, "F-1", issuedUtc, Guid.NewGuid(), Guid.NewGuid(), _owner.UserId, "ANA",
            Guid.NewGuid(), "CLIENTE", "900123");
        // The calculated amounts split the 119,000 into a 100,000 base and 19,000 tax, and the
        // unit cost of 60,000 feeds the cost-of-sales lines.
        sale.AddLine(Product(), new TaxRate("01", "IVA 19", TaxKind.Vat, 19), 1, 119000,
            new CalcLineResult(119000, 0, 0, 119000, 100000, 19000), unitCost: 60000);
        // The customer pays 119,000 out of 120,000 handed over; the assertions show cash debited
        // with the sale total.
        sale.AddCashPayment(119000, 120000);
        return sale;
    }

    /// <summary>
    /// Sums debits and credits separately for one account, so an account with lines on both sides
    /// shows both.
    /// </summary>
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
        // The sale balances at 179,000 a side: cash 119,000 plus cost 60,000 against sales
        // 100,000, tax 19,000 and inventory 60,000.
        var sale = entries.Single(e => e.Source == LedgerSource.Sale);
        Assert.Equal((119000m, 0m), On(sale, _accounts.Cash));
        Assert.Equal((0m, 100000m), On(sale, _accounts.Sales));
        Assert.Equal((0m, 19000m), On(sale, _accounts.Vat));
        Assert.Equal((60000m, 0m), On(sale, _accounts.CostOfSales));
        Assert.Equal((0m, 60000m), On(sale, _accounts.Inventory));
        var bought = entries.Single(e => e.Source == LedgerSource.Purchase);
        // Ten units at 5,000 post 50,000 to inventory against cash.
        Assert.Equal((50000m, 0m), On(bought, _accounts.Inventory));
        Assert.Equal((0m, 50000m), On(bought, _accounts.Cash));
    }

    [Fact]
    public async Task A_cash_out_debits_its_concepts_account_and_credits_cash()
    {
        var movement = new CashMovement(Guid.NewGuid(), CashMovementType.Out, 15000, "Aseo", _owner.UserId, "ANA", _store.UtcNow);
        // The concept supplies the debit account, so the expense side comes from it and not from
        // the accounts DTO.
        movement.SetConcept(new CashConcept("Aseo", CashMovementType.Out, "519525", false), null, null);

        await Ledger().PostAsync(new LedgerBatch { CashMovements = [movement] }, default);

        var entry = _store.Query<JournalEntry>().Single();
        Assert.Equal((15000m, 0m), On(entry, "519525"));
        Assert.Equal((0m, 15000m), On(entry, _accounts.Cash));
        Assert.All(entry.Lines, l => Assert.Equal("Salida de efectivo: Aseo", l.Detail));
    }

    [Fact]
    public async Task Advances_given_post_the_suppliers_to_133005_and_the_employees_to_133015_and_a_customers_only_by_its_receipt()
    {
        Advance Given(string number, AdvanceParty party, PaymentMethod method, decimal amount) => new(number, party, Guid.NewGuid(),
            "TERCERO", "900123", _store.UtcNow, amount, method, "Efectivo", null, null, null, null, _owner.UserId, "ANA");
        _store.Add(Given("AN-1", AdvanceParty.Customer, PaymentMethod.Cash, 50000));
        _store.Add(Given("AN-2", AdvanceParty.Supplier, PaymentMethod.Transfer, 60000));
        _store.Add(Given("AN-3", AdvanceParty.Employee, PaymentMethod.Cash, 10000));

        // Posting by date window reads the stored advances from the store instead of a batch.
        await Ledger().PostAsync(_store.UtcNow.AddDays(-1), _store.UtcNow.AddDays(1), default);

        var entries = _store.Query<JournalEntry>().Where(e => e.Source == LedgerSource.Advance).ToList();
        // The customer advance gets no advance entry; the transfer to the supplier credits banks,
        // and the cash given to the employee credits cash.
        Assert.Equal(["AN-2", "AN-3"], entries.Select(e => e.Voucher).Order());
        Assert.Equal((60000m, 0m), On(entries.Single(e => e.Voucher == "AN-2"), _accounts.SupplierAdvances));
        Assert.Equal((0m, 60000m), On(entries.Single(e => e.Voucher == "AN-2"), _accounts.Banks));
        Assert.Equal((10000m, 0m), On(entries.Single(e => e.Voucher == "AN-3"), _accounts.PayrollAdvances));
        Assert.Equal((0m, 10000m), On(entries.Single(e => e.Voucher == "AN-3"), _accounts.Cash));
    }

    [Fact]
    public async Task A_document_dated_inside_the_closed_period_posts_on_the_first_open_day()
    {
        var ledger = Ledger();
        await ledger.CloseThroughAsync(_owner, new DateOnly(2026, 11, 30));

        // The sale falls inside the closed month, so its entry is dated the day after the
        // closed-through date.
        await ledger.PostAsync(new LedgerBatch { Sales = [Sale(new DateTime(2026, 11, 20, 10, 0, 0, DateTimeKind.Utc))] }, default);

        Assert.Equal(new DateOnly(2026, 12, 1), _store.Query<JournalEntry>().Single().Date);
    }

    [Fact]
    public async Task Year_close_moves_income_and_expenses_to_the_profit_of_the_year()
    {
        var ledger = Ledger();
        await ledger.PostAsync(new LedgerBatch { Sales = [Sale(new DateTime(2025, 6, 1, 15, 0, 0, DateTimeKind.Utc))] }, default);
        // The year close reads journal lines as their own stored set, so each posted line is added
        // to the store on its own.
        foreach (var line in _store.Query<JournalEntry>().SelectMany(e => e.Lines).ToList())
            _store.Add(line);

        var dto = await new YearCloseService(_store, _store, _store, _store, Reference(), ledger).CloseAsync(_owner, 2025);

        var close = _store.Query<JournalEntry>().Single(e => e.Source == LedgerSource.YearClose);
        // Income and expense accounts are zeroed: sales are debited 100,000, cost of sales is
        // credited 60,000, and the 40,000 difference is credited to the profit account. That
        // 40,000 is also the returned result, and the year counts as closed through its last day.
        Assert.Equal((100000m, 0m), On(close, _accounts.Sales));
        Assert.Equal((0m, 60000m), On(close, _accounts.CostOfSales));
        Assert.Equal((0m, 40000m), On(close, YearCloseService.ProfitAccount));
        Assert.Equal(40000m, dto.Result);
        Assert.Equal(new DateOnly(2025, 12, 31), await ledger.ClosedThroughAsync());
    }

    [Fact]
    public async Task A_retention_suffered_lowers_the_customers_debt_and_its_void_restores_it()
    {
        var customer = new Customer(DocumentType.CedulaCiudadania, "1020304050", "LUISA PEREZ", null, null, null);
        _store.Add(customer);
        _store.Add(new AccountEntry(customer.Id, _store.UtcNow, AccountEntryKind.Charge, 1_000_000, "F-1", null, null, _owner.UserId));
        var treasury = new TreasuryService(_store, _store, _store, new Numbers(), _store, _store, Reference(), null!);
        var clerk = _owner with { Permissions = new HashSet<string> { "treasury.manage" } };
        // The debt is the sum of the signed amounts of the customer's account entries, starting
        // from the 1,000,000 charge.
        decimal Debt() => _store.Query<AccountEntry>().Where(e => e.CustomerId == customer.Id).Sum(e => e.Signed);

        var doc = await treasury.RegisterRetentionSufferedAsync(clerk, new RetentionSufferedRequest(customer.Id, 25_000, 0, 0, null, null));
        // A retention of 25,000 lowers the debt to 975,000, and voiding the document adds it back.
        Assert.Equal(975_000m, Debt());

        await treasury.VoidAsync(clerk, doc.Id, new VoidTreasuryRequest("Error"));
        Assert.Equal(1_000_000m, Debt());
    }
}
