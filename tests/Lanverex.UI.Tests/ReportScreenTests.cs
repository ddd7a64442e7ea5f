/*
 * Renders the report, tips, journal, antifraud, cash session and designer screens against Fakes,
 * checking what they show from canned server answers and which arguments their clicks send. The
 * constructor registers the UI and the fakes and signs in. Each test then sets handlers with
 * Of<T>().On[method name] before rendering and afterwards reads Of<T>().Calls, each with a Name
 * and Args, to inspect the requests. Popover and dialog providers are rendered when a test needs
 * menus, selects or dialogs, and their markup is searched apart from the page's.
 */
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
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test starts with fresh
    /// Fakes whose handlers and recorded calls belong to it alone.
    /// </summary>
    private readonly Fakes _fakes = new();
    /// <summary>
    /// Read once from the local clock; the tests compare it with the dates that the pages pick by
    /// default.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Every test starts signed in with report and waiter permissions. Tests that need other
    /// permissions call SignIn again with their own list.
    /// </summary>
    public ReportScreenTests()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLanverexUi();
        _fakes.AddTo(Services);
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin",
            ["reports.view", "waiters.manage"], 0));
    }

    /// <summary>
    /// xUnit calls these through IAsyncLifetime; disposal is handed to the bUnit context's own
    /// DisposeAsync.
    /// </summary>
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    [Fact]
    public void The_tax_report_shows_the_taxes_the_server_computed()
    {
        // The tax row carries 19,000 of IVA on a 100,000 base and the purchase row carries 4,000.
        // The KPI check expects 15,000, which is the 19,000 less the 4,000.
        _fakes.Of<IReportsClient>().On[nameof(IReportsClient.GetTaxReportAsync)] = _ => new TaxReportDto(Today, Today,
            [new TaxReportRow("IVA19", TaxType.Iva, 19, 100000, 19000, 0, 0, 100000, 19000)], 119000, 0,
            [new PurchaseTaxRow(19, 21053, 4000, 0, 0, 0, 0)]);

        var page = Render<TaxReportPage>();

        page.WaitForAssertion(() => Assert.Contains("IVA19", page.Markup));
        // PosState.Money formats the figure the same way the page does, so the check does not
        // depend on the currency format.
        Assert.Contains(PosState.Money(15000), page.FindAll(".nx-kpi").Single(k => k.TextContent.Contains("IVA por pagar")).TextContent);
    }

    [Fact]
    public async Task The_tips_pending_are_paid_from_the_register_picked_with_the_amount_typed()
    {
        var waiter = Guid.NewGuid();
        var waiters = _fakes.Of<IWaitersClient>();
        // The settlement holds one waiter, PEDRO, with 5,200 in tips. The test pays only 3,000, so
        // the request must carry the typed amount rather than the 5,200.
        waiters.On[nameof(IWaitersClient.GetTipSettlementAsync)] = _ => new TipSettlementDto(Today, Today, TipSplitKind.PerWaiter, 0, 5200, 5200, 0, 0,
            [new TipShareRow(waiter, "PEDRO", 1, 52000, 5200, 5200, 0, 1, 5200, 0, 5200)], 0, 5200);
        RegisterAdminDto Register(string name) => new(Guid.NewGuid(), name, name, Guid.NewGuid(), "PRINCIPAL", true, true);
        // There are two registers so that picking the second one can be told apart from a default
        // of the first.
        RegisterAdminDto[] registers = [Register("CAJA 1"), Register("CAJA 2")];
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => registers;
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<TipsPage>();

        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Pagar propinas").Click());
        dialogs.WaitForElement(".nx-tip-pay input");
        // The register is chosen by raising the select's ValueChanged on the renderer's
        // dispatcher, which avoids opening its popover list.
        var select = dialogs.FindComponent<MudSelect<Guid?>>();
        await dialogs.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(registers[1].Id));
        dialogs.Find(".nx-tip-pay input").Change("3000");
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Pagar").Click();

        dialogs.WaitForAssertion(() =>
        {
            // This runs inside WaitForAssertion because the payment is sent asynchronously after
            // the click. Single also proves the payment was sent only once.
            var paid = (PayTipsRequest)waiters.Calls.Single(c => c.Name == nameof(IWaitersClient.PayTipsAsync)).Args[0]!;
            Assert.Equal(registers[1].Id, paid.RegisterId);
            // The payment list must hold exactly one entry: the waiter with 3,000.
            Assert.Equal([new TipPaymentInput(waiter, 3000)], paid.Payments);
        });
    }

    [Fact]
    public void The_tips_page_lists_the_courtesies_of_the_period_with_their_value()
    {
        // An empty settlement leaves the tips section without rows. The courtesy report supplies
        // one row, and its reason and value must appear on the same table row.
        _fakes.Of<IWaitersClient>().On[nameof(IWaitersClient.GetTipSettlementAsync)] = _ => new TipSettlementDto(Today, Today, TipSplitKind.PerWaiter, 0, 0, 0, 0, 0, [], 0, 0);
        _fakes.Of<IRestaurantClient>().On[nameof(IRestaurantClient.GetCourtesyReportAsync)] = _ => new List<CourtesyRowDto>
            { new(DateTime.UtcNow, "F-12", "POSTRE DE NATAS", 1, 8000, "CUMPLEAÑOS", "PEDRO", "ANA") };

        var page = Render<TipsPage>();

        page.WaitForAssertion(() => Assert.Contains("CUMPLEAÑOS", page.FindAll("tr").Single(r => r.TextContent.Contains("POSTRE DE NATAS")).TextContent));
        Assert.Contains(PosState.Money(8000), page.FindAll("tr").Single(r => r.TextContent.Contains("POSTRE DE NATAS")).TextContent);
    }

    [Fact]
    public void A_catalogue_report_without_totals_shows_its_table()
    {
        // A null is passed in the table's fifth position, and the rows must still render after
        // Consultar.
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
        // Only the account options are filled; every other filter list is empty.
        reports.On[nameof(IBusinessReportsClient.GetReportFiltersAsync)] = _ => new ReportFilterOptionsDto([], [], [], [], [], [],
            [new AccountOption("110505", "Caja general"), new AccountOption("130505", "Clientes nacionales")]);
        Render<MudPopoverProvider>();
        var page = Render<ReportsPage>(p => p.Add(x => x.Key, "contabilidad-auxiliar"));

        IRenderedComponent<MudSelect<string>> account = null!;
        // The select is found by its label once the filters have loaded. The lambda stores it so
        // the following lines can use it.
        page.WaitForAssertion(() => account = page.FindComponents<MudSelect<string>>().Single(s => s.Instance.Label == "Cuenta"));
        await page.InvokeAsync(() => account.Instance.ValueChanged.InvokeAsync("130505"));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Consultar").Click();

        // The account travels in the ReportQuery, which is the second argument of RunReportAsync.
        page.WaitForAssertion(() => Assert.Equal("130505",
            ((ReportQuery)reports.Calls.Single(c => c.Name == nameof(IBusinessReportsClient.RunReportAsync)).Args[1]!).Account));
    }

    [Fact]
    public void The_accounting_export_shows_the_summary_of_the_period_and_downloads_that_period()
    {
        // Signs in again, adding accounting.export, which the constructor's session lacks.
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin",
            ["reports.view", "accounting.export"], 0));
        var accounting = _fakes.Of<IAccountingClient>();
        // The summary counts 12 sales, 3 purchases, 2 register shifts and 80 lines, and the dialog
        // must spell these out. The two equal 1,500,000 amounts are not checked.
        accounting.On[nameof(IAccountingClient.PreviewAccountingExportAsync)] = _ => new AccountingExportSummary(12, 3, 2, 80, 1_500_000, 1_500_000);
        accounting.On[nameof(IAccountingClient.ExportAccountingAsync)] = _ => new byte[] { 1 };
        var dialogs = Render<MudDialogProvider>();
        var page = Render<JournalPage>();

        page.FindAll("button").Single(b => b.TextContent.Trim() == "Exportar al contador").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("12 ventas, 3 compras, 2 turnos de caja y 80 líneas", dialogs.Markup));
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Descargar Excel").Click();

        // The export covers the current month so far, from its first day to today, with a null
        // third argument. On 15 March it would send 1 March, 15 March and null.
        var first = new DateOnly(Today.Year, Today.Month, 1);
        page.WaitForAssertion(() => Assert.Equal([first, Today, null],
            accounting.Calls.Single(c => c.Name == nameof(IAccountingClient.ExportAccountingAsync)).Args[..3]));
    }

    [Fact]
    public async Task The_year_close_shows_the_books_lock_and_reopens_them_from_the_day_picked()
    {
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin",
            ["reports.view", "accounting.export"], 0));
        var ledger = _fakes.Of<ILedgerClient>();
        // The lock starts at 31/12/2025. Reopening from the 01/06/2025 picked below answers with
        // 31/05/2025, the day before, and the dialog must then show that new date.
        ledger.On[nameof(ILedgerClient.GetYearCloseAsync)] = _ => new YearCloseDto(2025, 0, 0, 0, 0, "3605", true, null, null, false, null, false, null);
        ledger.On[nameof(ILedgerClient.GetAccountingLockAsync)] = _ => new AccountingLockDto(new DateOnly(2025, 12, 31));
        ledger.On[nameof(ILedgerClient.ReopenAccountingAsync)] = _ => new AccountingLockDto(new DateOnly(2025, 5, 31));
        Render<MudPopoverProvider>();
        var dialogs = Render<MudDialogProvider>();
        var page = Render<JournalPage>();

        page.FindAll("button").Single(b => b.TextContent.Trim() == "Cierre anual").Click();
        dialogs.WaitForAssertion(() => Assert.Contains("Contabilidad cerrada hasta el 31/12/2025.", dialogs.Markup));
        var picker = dialogs.FindComponents<MudDatePicker>().Single(p => p.Instance.Label == "Reabrir desde");
        // The date is set through DateChanged instead of through the calendar popover.
        await dialogs.InvokeAsync(() => picker.Instance.DateChanged.InvokeAsync(new DateTime(2025, 6, 1)));
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Reabrir").Click();
        // The first Reabrir opens a confirmation. The last Reabrir button in the dialogs is the
        // confirming one, and the test waits until it exists.
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Last(b => b.TextContent.Trim() == "Reabrir").Click());

        dialogs.WaitForAssertion(() => Assert.Contains("Contabilidad cerrada hasta el 31/05/2025.", dialogs.Markup));
        // The request must carry exactly the picked day as a DateOnly.
        Assert.Equal(new ReopenAccountingRequest(new DateOnly(2025, 6, 1)),
            ledger.Calls.Single(c => c.Name == nameof(ILedgerClient.ReopenAccountingAsync)).Args[0]);
    }

    [Fact]
    public async Task The_antifraud_log_narrows_to_the_user_and_the_action_picked()
    {
        Services.GetRequiredService<ClientSession>().SignIn(new SessionDto("token", DateTime.UtcNow.AddHours(8), Guid.NewGuid(), "ANA", "Admin", ["antifraud.view"], 0));
        var pedro = new AntifraudOptionDto(Guid.NewGuid(), "PEDRO");
        var antifraud = _fakes.Of<IAntifraudClient>();
        // Two users and two actions are offered, so the query proves which of each was picked.
        antifraud.On[nameof(IAntifraudClient.GetAntifraudOptionsAsync)] = _ => new AntifraudOptionsDto([], [], [new(Guid.NewGuid(), "ANA"), pedro], ["sales.discount", "sales.return"]);
        // Every query returns an empty page, since only its arguments matter.
        antifraud.On[nameof(IAntifraudClient.QueryAntifraudAsync)] = _ => new PagedResult<AntifraudRowDto>([], 0);
        Render<MudPopoverProvider>();
        var page = Render<AntifraudPage>();

        IRenderedComponent<MudSelect<Guid?>> user = null!;
        page.WaitForAssertion(() => user = page.FindComponents<MudSelect<Guid?>>().Single(s => s.Instance.Label == "Usuario"));
        await page.InvokeAsync(() => user.Instance.ValueChanged.InvokeAsync(pedro.Id));
        var action = page.FindComponents<MudSelect<string>>().Single(s => s.Instance.Label == "Acción");
        // Acción is a multi-select, so the choice is raised through SelectedValuesChanged with a
        // one-item list.
        await page.InvokeAsync(() => action.Instance.SelectedValuesChanged.InvokeAsync(["sales.return"]));

        // No button is clicked, so the query read here was sent by the filter changes. The last
        // one must carry both the user and the action.
        var query = (AntifraudQuery)antifraud.Calls.Last(c => c.Name == nameof(IAntifraudClient.QueryAntifraudAsync)).Args[0]!;
        Assert.Equal(pedro.Id, query.UserId);
        Assert.Equal(["sales.return"], query.Actions);
    }

    [Fact]
    public async Task The_cash_sessions_are_found_by_register_with_only_their_differences()
    {
        var register = new RegisterAdminDto(Guid.NewGuid(), "C1", "CAJA 1", Guid.NewGuid(), "PRINCIPAL", true, true);
        _fakes.Of<IStoreClient>().On[nameof(IStoreClient.GetRegistersAsync)] = _ => new[] { register };
        var pos = _fakes.Of<IPosClient>();
        // The row ends with a -5,000 difference, 45,000 less 50,000, which must appear in the
        // table.
        pos.On[nameof(IPosClient.QuerySessionsAsync)] = _ => new[] { new CashSessionRowDto(new CashSessionDto(Guid.NewGuid(), register.Id, "CAJA 1", false, "ANA",
            DateTime.UtcNow, 50000, "ANA", DateTime.UtcNow, "Z-2", []), 0, 0, 50000, 45000, -5000) };
        Render<MudPopoverProvider>();
        var page = Render<CashSessionsPage>();

        IRenderedComponent<MudSelect<Guid?>> select = null!;
        page.WaitForAssertion(() => select = page.FindComponents<MudSelect<Guid?>>().Single(s => s.Instance.Label == "Caja"));
        await page.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(register.Id));
        // The page's only switch is turned on to keep only the sessions that have differences.
        await page.InvokeAsync(() => page.FindComponent<MudSwitch<bool>>().Instance.ValueChanged.InvokeAsync(true));

        var query = (CashSessionsQuery)pos.Calls.Last(c => c.Name == nameof(IPosClient.QuerySessionsAsync)).Args[0]!;
        // Besides the register and the switch, the default range is the last 30 days including
        // today: from today minus 29 days to today.
        Assert.Equal((register.Id, true, Today.AddDays(-29), Today), (query.RegisterId, query.OnlyDifferences, query.From, query.To));
        page.WaitForAssertion(() => Assert.Contains(PosState.Money(-5000), page.Find("tbody").TextContent));
    }

    [Fact]
    public async Task The_report_designer_lists_its_sources_fields_and_previews_the_layout_not_saved()
    {
        // The source has one top-level field and one list with its own field, and the designer
        // must show both as {Name} placeholders.
        var source = new ReportSourceDto("reporte:compras-proveedor", "Compras por proveedor", "", true, [new ReportFieldDto("Proveedor", "Proveedor", ReportFieldType.Text)],
            [new ReportListDto("Lineas", "Productos", [new ReportFieldDto("Codigo", "Código", ReportFieldType.Text)])]);
        var template = new ReportTemplateDto(Guid.NewGuid(), "Compras por proveedor", "", source.Key, new ReportLayout(), DateTime.UtcNow, DateTime.UtcNow);
        var reports = _fakes.Of<IReportDesignerClient>();
        reports.On[nameof(IReportDesignerClient.GetReportTemplateAsync)] = _ => template;
        var dialogs = Render<MudDialogProvider>();
        await dialogs.InvokeAsync(() => Services.GetRequiredService<IDialogService>().ShowAsync<ReportDesignerDialog>("Diseñador",
            new DialogParameters<ReportDesignerDialog> { { x => x.TemplateId, template.Id }, { x => x.Sources, [source] } }));

        dialogs.WaitForAssertion(() => Assert.Contains("{Codigo}", dialogs.Markup));
        Assert.Contains("{Proveedor}", dialogs.Markup);
        // The layout is edited as JSON in the textarea, and turning landscape on must reach the
        // preview request.
        dialogs.Find("textarea").Change("{ \"landscape\": true }");
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Vista previa").Click();

        dialogs.WaitForAssertion(() =>
        {
            var render = (RenderReportRequest)reports.Calls.Single(c => c.Name == nameof(IReportDesignerClient.RenderReportAsync)).Args[0]!;
            // The preview must send the unsaved layout: the template id, the source key and the
            // landscape flag just typed.
            Assert.Equal((template.Id, source.Key, true), (render.TemplateId, render.SourceKey, render.Layout.Landscape));
        });
        // Previewing must not save the template.
        Assert.DoesNotContain(reports.Calls, c => c.Name == nameof(IReportDesignerClient.SaveReportTemplateAsync));
    }

    [Fact]
    public void A_catalogue_report_with_a_design_assigned_exports_that_designs_pdf()
    {
        _fakes.Of<IBusinessReportsClient>().On[nameof(IBusinessReportsClient.RunReportAsync)] = _ => new ReportTableDto("ventas-producto", "Ventas por producto",
            [new ExportColumn("Producto")], [["CAFE"]], null!, [], []);
        var designer = _fakes.Of<IReportDesignerClient>();
        // The designer returns a few bytes as the rendered file; their content is not checked.
        designer.On[nameof(IReportDesignerClient.RenderAssignedReportAsync)] = _ => new byte[] { 37, 80, 68, 70 };
        var popovers = Render<MudPopoverProvider>();
        var page = Render<ReportsPage>(p => p.Add(x => x.Key, "ventas-producto"));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Consultar").Click();

        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Exportar").Click());
        // Exportar opens a menu rendered in the popover provider, so the PDF item is looked up
        // there.
        popovers.WaitForAssertion(() => popovers.FindAll(".mud-menu-item").Single(i => i.TextContent.Trim() == "PDF").Click());

        page.WaitForAssertion(() => Assert.Equal("ventas-producto",
            ((RenderAssignedReportRequest)designer.Calls.Single(c => c.Name == nameof(IReportDesignerClient.RenderAssignedReportAsync)).Args[0]!).ReportKey));
        // When a design is assigned to the report key, the generic export must not be used.
        Assert.DoesNotContain(_fakes.Of<IReportsClient>().Calls, c => c.Name == nameof(IReportsClient.ExportAsync));
    }
}
