using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting.Business;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Application.Reporting;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Tests;

/// <summary>Reporting and restaurant: business reports, aging, designed documents, table service.</summary>
public sealed class ReportingRestaurantTests
{
    private readonly Store _store = new();
    private readonly Actor _owner = new(Guid.NewGuid(), "DUEÑA", new HashSet<string> { "reports.view" }, "CAJA 1", 0);

    private readonly Product _product = new("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 119000, 60000, true);

    private Sale Sale(SaleKind kind, DateTime issuedUtc, int quantity)
    {
        var total = 119000m * quantity;
        var sale = new Sale(kind, "F-1", issuedUtc, Guid.NewGuid(), Guid.NewGuid(), _owner.UserId, "ANA",
            Guid.NewGuid(), "CLIENTE", "900123", kind == SaleKind.Return ? Guid.NewGuid() : null, "AVERIADO");
        sale.AddLine(_product, new TaxRate("01", "IVA 19", TaxKind.Vat, 19), quantity, 119000,
            new CalcLineResult(total, 0, 0, total, 100000m * quantity, 19000m * quantity), unitCost: 60000);
        sale.AddCashPayment(total, total);
        sale.SetSite(Guid.NewGuid(), null);
        sale.Seal(null);
        _store.Add(sale);
        return sale;
    }

    [Fact]
    public async Task Sales_analysis_nets_the_period_sales_and_returns_against_the_previous_period()
    {
        var day = new DateOnly(2026, 12, 10);
        Sale(SaleKind.Sale, new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc), 2);
        Sale(SaleKind.Return, new DateTime(2026, 12, 10, 11, 0, 0, DateTimeKind.Utc), 1);
        Sale(SaleKind.Sale, new DateTime(2026, 12, 9, 10, 0, 0, DateTimeKind.Utc), 1);
        var analysis = new BusinessAnalysisService(_store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new SiteScope(_store));

        var result = await analysis.SalesAnalysisAsync(_owner, null, null, day, day, null, null, default);

        var kpi = result.Kpis.ToDictionary(k => k.Label);
        Assert.Equal((119000m, 119000m), (kpi["Venta neta"].Current, kpi["Venta neta"].Previous));
        Assert.Equal((1m, 1m), (kpi["Ventas"].Current, kpi["Ventas"].Previous));
        Assert.Equal(119000m, kpi["Devoluciones"].Current);
        // Profit: 100,000 net of tax minus 60,000 cost per unit, one unit left after the return.
        Assert.Equal(40000m, kpi["Utilidad bruta"].Current);
    }

    [Fact]
    public void Aging_keeps_the_balance_on_the_newest_charges_by_due_date()
    {
        var cutoff = new DateOnly(2026, 6, 30);
        // 150 owed over two charges of 100: the newest (not due) keeps 100, the older one, 45 days
        // past due, keeps the other 50.
        var aging = DebtAging.Of(
        [
            (new DateTime(2026, 4, 1), 100m, (DateOnly?)cutoff.AddDays(-45)),
            (new DateTime(2026, 6, 20), 100m, (DateOnly?)cutoff.AddDays(10)),
        ], 150m, cutoff);

        Assert.Equal((100m, 0m, 50m, 50m), (aging.NotDue, aging.D30, aging.D60, aging.Overdue));
        Assert.Equal(cutoff.AddDays(10), aging.NextDue);
    }

    private sealed class Brand : IBrandProvider
    {
        public BrandDto Current { get; } = new() { Id = "t", ProductName = "Lanverex", Manufacturer = "Fabricante" };
        public string ResolveAsset(string file) => file;
    }

    [Fact]
    public async Task Layaway_source_fills_its_factory_ticket_with_the_lines_and_the_balance()
    {
        var layaway = new Layaway("A-7", _store.UtcNow, Guid.NewGuid(), "ANA PÉREZ", "52123", null, Guid.NewGuid(), _owner.UserId);
        layaway.SetLines([new DocumentLine(layaway.Id, 1, Guid.NewGuid(), "P1", "ARROZ", "UND", null, 1, 2, 50000,
            DiscountKind.None, 0, 19, new CalcLineResult(100000, 0, 0, 100000, 84034, 15966))]);
        layaway.AddPayment(30000);
        _store.Add(layaway);
        IDocumentSource source = new LayawayDocumentSource(_store, new DocumentFrameService(
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new Brand(), new NoSoftwareMaker(), _store, _store));

        var data = await source.LoadAsync(layaway.Id, new DocumentLoadOptions());
        var design = ((IFactoryDesignProvider)source).FactoryDesigns().First();
        var printed = ReportEngine.Build(design.Layout, data!, new ReportRunInfo("TIENDA", null, design.Name, null, null, _store.UtcNow))
            .Pages.SelectMany(p => p.Items).Select(i => i.Value).ToList();

        // The business header comes first, then the document, its lines and what is left to pay.
        Assert.True(printed.IndexOf("Mi negocio") < printed.IndexOf("APARTADO"));
        Assert.Equal(["ARROZ", "2 UND x $ 50.000", "$ 100.000"], printed.SkipWhile(v => v != "ARROZ").Take(3));
        Assert.Equal("$ 70.000", printed[printed.IndexOf("SALDO") + 1]);
    }

    [Fact]
    public async Task Sales_by_product_nets_returns_and_costs_over_the_period()
    {
        Sale(SaleKind.Sale, new DateTime(2026, 12, 10, 10, 0, 0, DateTimeKind.Utc), 3);
        Sale(SaleKind.Return, new DateTime(2026, 12, 11, 10, 0, 0, DateTimeKind.Utc), 1);
        Sale(SaleKind.Sale, new DateTime(2026, 11, 30, 10, 0, 0, DateTimeKind.Utc), 5);
        var reports = new BusinessReportService(_store, _store,
            new ReferenceData(_store, _store, null!, new CountryRegistry([])), new SiteScope(_store));

        var table = await reports.RunAsync(_owner, "ventas-producto",
            new ReportQuery(new DateOnly(2026, 12, 1), new DateOnly(2026, 12, 15)));

        // Two units left: 200,000 net of tax against 120,000 of cost, a 40 % margin.
        var row = Assert.Single(table.Rows);
        Assert.Equal(["P1", "ARROZ", "2", "200000", "120000", "80000", "40"],
            new[] { 0, 1, 4, 7, 10, 11, 12 }.Select(i => row[i]));
    }
}
