/*
 * Tests cash sessions and register choice against an in-memory Store. Helpers build a CashService
 * with no modules enabled and a branch holding one register. One test opens a session, moves cash
 * into it and closes it against a count. The other binds a device to a register of the cashier's
 * branch.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Tests;

/// <summary>The selling side: cash sessions.</summary>
public sealed class SellingTests
{
    private readonly Store _store = new();

    /// <summary>
    /// Reference data with no country packs installed.
    /// </summary>
    private ReferenceData Reference() => new(_store, _store, null!, new CountryRegistry([]));

    private CashService Cash() => new(_store, _store, _store, new Numbers(), _store, _store,
        new AuthorizationGuard(_store, _store), Reference(), new NoModules());

    private static Actor Cashier(params string[] permissions) =>
        new(Guid.NewGuid(), "ANA", permissions.ToHashSet(), "T1", 0);

    private CashRegister Register()
    {
        var branch = new Branch("01", "Principal", true);
        _store.Add(branch);
        var register = new CashRegister("C1", "Caja 1", branch.Id);
        _store.Add(register);
        return register;
    }

    [Fact]
    public async Task Cash_session_closes_with_the_counted_difference()
    {
        var register = Register();
        var concept = new CashConcept("Sencillo", CashMovementType.In, "110510", false);
        _store.Add(concept);
        var actor = Cashier("cash.close", "cash.movements", "cash.view-expected");
        var cash = Cash();

        // Opened with a float of 100,000.
        var session = await cash.OpenAsync(actor, new OpenSessionRequest(register.Id, 100_000));
        await cash.AddMovementAsync(actor, session.Id, new CashMovementRequest(CashFlow.In, 20_000, "", ConceptId: concept.Id));
        // The cash counted at close is 115,000.
        var report = await cash.CloseAsync(actor, session.Id, new CloseSessionRequest(115_000, 0, null));

        Assert.False(report.Session.IsOpen);
        Assert.Equal(20_000, report.CashIn);
        var count = Assert.Single(report.Session.Counts, c => c.Method == PayMethod.Cash);
        // Expected cash: the 100,000 float plus 20,000 in is 120,000; the count of 115,000 leaves
        // a difference of −5,000.
        Assert.Equal(120_000, count.Expected);
        Assert.Equal(-5_000, count.Difference);
        // A session that is already closed cannot be closed again.
        await Assert.ThrowsAsync<AppException>(() => cash.CloseAsync(actor, session.Id, new CloseSessionRequest(0, 0, null)));
    }

    [Fact]
    public async Task A_cashier_kept_to_a_branch_takes_a_register_of_that_branch_for_the_device()
    {
        var register = Register();
        var user = _store.AddUser("ANA", "1234", "sales.create");
        // The user is limited to the register's branch.
        user.SetBranches([register.BranchId]);
        var terminal = new RegisteredTerminal("D1", "Equipo 1", null, _store.UtcNow);
        _store.Add(terminal);
        // The actor becomes that user, working on the registered terminal.
        var actor = Cashier("sales.create") with { UserId = user.Id, TerminalId = terminal.Id };

        var chosen = await new DeviceRegisterService(_store, _store, _store, _store, new AuthorizationGuard(_store, _store), Reference())
            .ChooseAsync(actor, new ChooseDeviceRegisterRequest(register.Id));

        // The chosen register is returned and also recorded on the terminal.
        Assert.Equal((register.Id, register.Id), (chosen.Id, terminal.RegisterId));
    }
}
