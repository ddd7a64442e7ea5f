/*
 * Renders the payroll pages with bUnit against an NSubstitute payroll client and checks what each
 * page shows and which client call a click sends. Every test signs a ClientSession in, registers
 * it and the payroll substitute, and renders MudPopoverProvider before the page so MudBlazor
 * popovers have a host. The first test wires its own services. The others go through Open, which
 * adds the remaining clients from Fakes and renders the page inside PermissionGate, so each test
 * grants a single permission and shows that it reaches the page and its action.
 */
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NSubstitute;
using Lanverex.Contracts;
using Lanverex.UI;
using Lanverex.UI.Pages.Payroll;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Tests;

public class PayRunTests : BunitContext, IAsyncLifetime
{
    /// <summary>
    /// xUnit calls these through IAsyncLifetime; disposal is handed to the bUnit context's own
    /// DisposeAsync, so the context is disposed asynchronously after each test.
    /// </summary>
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>
    /// Builds a one-employee sheet. With a null runId it looks like an unsaved preview with no line
    /// id, number or state. With a run id it looks like an approved run numbered NOM-1 whose line
    /// has its own id. The amounts agree: 750,000 accrued less 60,000 deducted gives the 690,000
    /// net, on the line and in the totals.
    /// </summary>
    private static PayrollSheetDto Sheet(Guid? runId, EmployeePayMethod method = EmployeePayMethod.Cash) => new(PayrollRunType.Regular, "Quincena", 2026, 3, 1,
        new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 15),
        [new PayrollLineDto(runId is null ? null : Guid.NewGuid(), Guid.NewGuid(), "ANA PÉREZ", "1", null, 1_500_000, 15, 750_000, 60_000, 690_000,
            750_000, 0, 0, [], 0, method, null, null, null)],
        750_000, 60_000, 690_000, 0, [], runId, runId is null ? null : "NOM-1", runId is null ? null : PayrollRunState.Approved, true, true);

    [Fact]
    public void Liquidar_approves_the_period_shown_and_shows_the_numbered_run()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLanverexUi();
        var session = new ClientSession([]);
        session.SignIn(new SessionDto("t", DateTime.UtcNow.AddHours(1), Guid.NewGuid(), "ANA", "Admin", ["payroll.run"], 0));
        session.SetModules(["Payroll"]);
        Services.AddSingleton(session);
        var payroll = Substitute.For<IPayrollClient>();
        // Preview answers with the unnumbered sheet and approval with a numbered one, so NOM-1 can
        // appear only after Liquidar has reached ApprovePayrollAsync.
        payroll.PreviewPayrollAsync(Arg.Any<PayrollPeriodRequest>()).Returns(Sheet(null));
        payroll.ApprovePayrollAsync(Arg.Any<PayrollPeriodRequest>()).Returns(Sheet(Guid.NewGuid()));
        // Novelties and past runs come back empty, so those calls return no data instead of
        // NSubstitute's default.
        payroll.GetNoveltiesAsync(Arg.Any<int>(), Arg.Any<int>(), Arg.Any<int>()).Returns([]);
        payroll.GetPayrollRunsAsync(Arg.Any<int?>()).Returns([]);
        Services.AddSingleton(payroll);
        // The page's other injected clients get blank substitutes so the component can be built;
        // their unstubbed calls return NSubstitute defaults.
        foreach (var t in new[] { typeof(ISystemClient), typeof(IServerEndpoint), typeof(IPosDevices) })
            Services.AddSingleton(t, Substitute.For([t], []));
        Render<MudPopoverProvider>();

        var page = Render<PayRunPage>();
        page.WaitForAssertion(() => Assert.Contains("ANA PÉREZ", page.Markup));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Liquidar").Click();

        page.WaitForAssertion(() => Assert.Contains("NOM-1", page.Markup));
        // The request year is expected to be today's, not the 2026 of the stubbed sheet, so the
        // check follows the period the page asked for rather than the data returned. Afterwards
        // Liquidar must be gone, because the sheet now carries a run.
        payroll.Received(1).ApprovePayrollAsync(Arg.Is<PayrollPeriodRequest>(r => r.Kind == PayrollRunType.Regular && r.Year == DateTime.Today.Year));
        Assert.DoesNotContain(page.FindAll("button"), b => b.TextContent.Trim() == "Liquidar");
    }

    /// <summary>Signs in with the permissions given, on a UI whose other clients are <see cref="Fakes"/>, and opens the page
    /// as the router does, through its <see cref="PermissionGate"/>.</summary>
    private IRenderedComponent<PermissionGate> Open<TPage>(IPayrollClient payroll, params string[] permissions)
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLanverexUi();
        var session = new ClientSession([]);
        // These permissions are the only ones granted, so each test proves that its single
        // permission is enough to reach and use its page.
        session.SignIn(new SessionDto("t", DateTime.UtcNow.AddHours(1), Guid.NewGuid(), "PEDRO", "Nómina", permissions, 0));
        session.SetModules(["Payroll"]);
        Services.AddSingleton(session);
        Services.AddSingleton(payroll);
        new Fakes().AddTo(Services);
        Render<MudPopoverProvider>();
        return Render<PermissionGate>(p => p.Add(g => g.RouteData, new RouteData(typeof(TPage), new Dictionary<string, object?>())));
    }

    [Fact]
    public void Who_may_only_pay_opens_the_pay_run_and_pays_the_run_shown()
    {
        var payroll = Substitute.For<IPayrollClient>();
        // The preview already returns a numbered run, so there is a run to pay without any
        // approval step.
        var run = Sheet(Guid.NewGuid(), EmployeePayMethod.Transfer);
        payroll.PreviewPayrollAsync(Arg.Any<PayrollPeriodRequest>()).Returns(run);
        payroll.GetPayrollRunsAsync(Arg.Any<int?>()).Returns([]);
        payroll.PayPayrollAsync(Arg.Any<Guid>(), Arg.Any<PayPayrollRequest>()).Returns([]);
        var page = Open<PayRunPage>(payroll, "payroll.pay");
        // The dialog provider is rendered on its own, so the payment confirmation appears in its
        // markup rather than the page's.
        var dialogs = Render<MudDialogProvider>();

        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim().StartsWith("Pagar todos")).Click());
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Registrar pago").Click());

        // The payment must target the run id shown and carry exactly the sheet's one line id.
        payroll.Received(1).PayPayrollAsync(run.RunId!.Value, Arg.Is<PayPayrollRequest>(r => r.LineIds.Single() == run.Lines[0].LineId));
    }

    [Fact]
    public void Who_may_only_change_the_payroll_settings_opens_them_and_saves()
    {
        var payroll = Substitute.For<IPayrollClient>();
        var settings = new PayrollSettingsDto(false, true, null, null, 1, false, "", 1, "", 1, 2, "", "", false, null);
        payroll.GetPayrollSettingsAsync().Returns(settings);
        payroll.SavePayrollSettingsAsync(Arg.Any<PayrollSettingsDto>()).Returns(settings);
        var page = Open<PayrollSettingsPage>(payroll, "payroll.settings");

        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Guardar").Click());

        // Nothing is edited before Guardar, so the save must be called once with settings equal to
        // those loaded.
        payroll.Received(1).SavePayrollSettingsAsync(settings);
    }

    [Fact]
    public void The_employees_show_their_pending_vacation_days()
    {
        var payroll = Substitute.For<IPayrollClient>();
        var ana = new EmployeeDto(Guid.NewGuid(), CustomerDocType.CedulaCiudadania, "1", "ANA", "PÉREZ", "ANA PÉREZ", "CAJERA", new DateOnly(2025, 1, 1),
            EmployeeContract.Indefinite, null, PayPeriodicity.Monthly, 1_500_000, false, null, null, null, null, null, null, null, 1, false, false,
            EmployeePayMethod.Cash, null, null, null, false, 0, 0, 0, null, true, null, true, []);
        payroll.GetEmployeesAsync(false, null).Returns([ana]);
        // Pending days are the 24.38 accrued less the 6 taken, which is 18.38. The row is expected
        // to show them with a comma decimal separator, as 18,38.
        payroll.GetVacationBalancesAsync().Returns([new VacationBalanceDto(ana.Id, ana.FullName, ana.HireDate, 24.38m, 6, 18.38m, 919_000)]);

        var page = Open<Employees>(payroll, "payroll.employees");

        page.WaitForAssertion(() => Assert.Contains("18,38 días", page.Find("tbody tr").TextContent));
        Assert.Contains("causados 24,38 · gozados 6", page.Find("tbody tr").TextContent);
    }
}
