using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI;
using Lanverex.UI.Pages.Reports;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Tests;

/// <summary>The report screens show what the server computed; the tips pending are paid from a register.</summary>
public class ReportScreenTests : BunitContext, IAsyncLifetime
{
    private readonly Fakes _fakes = new();
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    public ReportScreenTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLanverexUi();
        _fakes.AddTo(Services);
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin",
            ["reports.view", "waiters.manage"], 0));
    }

    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public void The_tax_report_shows_the_taxes_the_server_computed()
    {
        _fakes.Of<IReportsClient>().On[nameof(IReportsClient.GetTaxReportAsync)] = _ => new TaxReportDto(Today, Today,
            [new TaxReportRow("IVA19", TaxType.Iva, 19, 100000, 19000, 0, 0, 100000, 19000)], 119000, 0,
            [new PurchaseTaxRow(19, 21053, 4000, 0, 0, 0, 0)]);

        var page = Render<TaxReportPage>();

        page.WaitForAssertion(() => Assert.Contains("IVA19", page.Markup));
        Assert.Contains(PosState.Money(15000), page.FindAll(".nx-kpi").Single(k => k.TextContent.Contains("IVA por pagar")).TextContent);
    }

    [Fact]
    public async Task The_tips_pending_are_paid_from_the_register_picked_with_the_amount_typed()
    {
        var waiter = Guid.NewGuid();
        var waiters = _fakes.Of<IWaitersClient>();
        waiters.On[nameof(IWaitersClient.GetTipSettlementAsync)] = _ => new TipSettlementDto(Today, Today, TipSplitKind.PerWaiter, 0, 5200, 5200, 0, 0,
            [new TipShareRow(waiter, "PEDRO", 1, 52000, 5200, 5200, 0, 1, 5200, 0, 5200)], 0, 5200);
        RegisterAdminDto Register(string name) => new(Guid.NewGuid(), name, name, Guid.NewGuid(), "PRINCIPAL", true, true);
        RegisterAdminDto[] registers = [Register("CAJA 1"), Register("CAJA 2")];
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => registers;
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<TipsPage>();

        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Pagar propinas").Click());
        dialogs.WaitForElement(".nx-tip-pay input");
        var select = dialogs.FindComponent<MudSelect<Guid?>>();
        await dialogs.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(registers[1].Id));
        dialogs.Find(".nx-tip-pay input").Change("3000");
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Pagar").Click();

        dialogs.WaitForAssertion(() =>
        {
            var paid = (PayTipsRequest)waiters.Calls.Single(c => c.Name == nameof(IWaitersClient.PayTipsAsync)).Args[0]!;
            Assert.Equal(registers[1].Id, paid.RegisterId);
            Assert.Equal([new TipPaymentInput(waiter, 3000)], paid.Payments);
        });
    }

    [Fact]
    public void A_catalogue_report_without_totals_shows_its_table()
    {
        _fakes.Of<IBusinessReportsClient>().On[nameof(IBusinessReportsClient.RunReportAsync)] = _ => new ReportTableDto("contabilidad-conciliaciones", "Conciliaciones",
            [new ExportColumn("Concepto"), new ExportColumn("Diferencia", ExportColumnKind.Money)], [["Inventario", "0"]], null!, [], []);
        var page = Render<ReportsPage>(p => p.Add(x => x.Key, "contabilidad-conciliaciones"));

        page.FindAll("button").Single(b => b.TextContent.Trim() == "Consultar").Click();

        page.WaitForAssertion(() => Assert.Contains("Inventario", page.Find("table").TextContent));
    }

    [Fact]
    public async Task The_auxiliary_ledger_runs_with_the_account_chosen()
    {
        var reports = _fakes.Of<IBusinessReportsClient>();
        reports.On[nameof(IBusinessReportsClient.GetReportFiltersAsync)] = _ => new ReportFilterOptionsDto([], [], [], [], [], [],
            [new AccountOption("110505", "Caja general"), new AccountOption("130505", "Clientes nacionales")]);
        Render<MudPopoverProvider>();
        var page = Render<ReportsPage>(p => p.Add(x => x.Key, "contabilidad-auxiliar"));

        IRenderedComponent<MudSelect<string>> account = null!;
        page.WaitForAssertion(() => account = page.FindComponents<MudSelect<string>>().Single(s => s.Instance.Label == "Cuenta"));
        await page.InvokeAsync(() => account.Instance.ValueChanged.InvokeAsync("130505"));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Consultar").Click();

        page.WaitForAssertion(() => Assert.Equal("130505",
            ((ReportQuery)reports.Calls.Single(c => c.Name == nameof(IBusinessReportsClient.RunReportAsync)).Args[1]!).Account));
    }
}
