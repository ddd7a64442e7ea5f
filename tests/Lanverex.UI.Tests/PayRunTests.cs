using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using NSubstitute;
using Lanverex.Contracts;
using Lanverex.UI;
using Lanverex.UI.Pages.Payroll;

namespace Lanverex.UI.Tests;

public class PayRunTests : BunitContext, IAsyncLifetime
{
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    private static PayrollSheetDto Sheet(Guid? runId) => new(PayrollRunType.Regular, "Quincena", 2026, 3, 1,
        new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 15),
        [new PayrollLineDto(runId is null ? null : Guid.NewGuid(), Guid.NewGuid(), "ANA PÉREZ", "1", null, 1_500_000, 15, 750_000, 60_000, 690_000,
            750_000, 0, 0, [], 0, EmployeePayMethod.Cash, null, null, null)],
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
        payroll.PreviewPayrollAsync(Arg.Any<PayrollPeriodRequest>()).Returns(Sheet(null));
        payroll.ApprovePayrollAsync(Arg.Any<PayrollPeriodRequest>()).Returns(Sheet(Guid.NewGuid()));
        payroll.GetNoveltiesAsync(Arg.Any<int>(), Arg.Any<int>(), Arg.Any<int>()).Returns([]);
        payroll.GetPayrollRunsAsync(Arg.Any<int?>()).Returns([]);
        Services.AddSingleton(payroll);
        foreach (var t in new[] { typeof(ISystemClient), typeof(IServerEndpoint), typeof(IPosDevices) })
            Services.AddSingleton(t, Substitute.For([t], []));
        Render<MudPopoverProvider>();

        var page = Render<PayRunPage>();
        page.WaitForAssertion(() => Assert.Contains("ANA PÉREZ", page.Markup));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Liquidar").Click();

        page.WaitForAssertion(() => Assert.Contains("NOM-1", page.Markup));
        payroll.Received(1).ApprovePayrollAsync(Arg.Is<PayrollPeriodRequest>(r => r.Kind == PayrollRunType.Regular && r.Year == DateTime.Today.Year));
        Assert.DoesNotContain(page.FindAll("button"), b => b.TextContent.Trim() == "Liquidar");
    }
}
