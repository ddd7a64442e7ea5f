/*
 * Tests payroll through PayrollService: a monthly run with overtime, a dismissal settlement, a
 * cash payment and its void, and a guard on editing novelties. Each test builds its services over
 * one shared store, with a module gate that enables only payroll. Hire adds one employee with a
 * monthly salary of 2,200,000. The tests then compare the amounts of each concept, summed by
 * Amount, with hand-worked figures.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Payroll;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Tests;

/// <summary>Payroll: a monthly run and a termination settlement, through PayrollService.</summary>
public sealed class PayrollTests
{
    private readonly Store _store = new();
    private readonly Actor _boss = new(Guid.NewGuid(), "JEFE", new HashSet<string> { "payroll.run", "payroll.employees" }, "T1", 0);

    /// <summary>
    /// Module gate in which payroll is the only enabled module, so PayrollService and CashService
    /// both find payroll switched on.
    /// </summary>
    private sealed class PayrollModule : IModuleGate
    {
        public IReadOnlyCollection<ModuleKind> Enabled => [ModuleKind.Payroll];
        public bool IsEnabled(ModuleKind module) => module == ModuleKind.Payroll;
    }

    /// <summary>
    /// The country registry is empty, so no country pack takes part in these runs.
    /// </summary>
    private ReferenceData Reference() => new(_store, _store, null!, new CountryRegistry([]));

    /// <summary>
    /// A new CashService on every call; it shares the store, so a session opened through one
    /// instance is seen by the next.
    /// </summary>
    private CashService Cash() => new(_store, _store, _store, new Numbers(), _store, _store,
        new AuthorizationGuard(_store, _store), Reference(), new PayrollModule());

    private PayrollService Payroll() => new(_store, _store, _store, new Numbers(), _store, _store, new PayrollModule(),
        Reference(), null!, null!, Cash());

    /// <summary>Monthly, 2,200,000 a month (10,000 an hour at 220 hours), so he earns transport.</summary>
    private Employee Hire(DateOnly hired)
    {
        // The employee is saved to the store before being returned, so the run and the settlement
        // find him there.
        var e = new Employee(new EmployeeData(13, "1020", "LUIS", "PÉREZ", "BODEGA", hired, ContractType.Indefinite, null,
            PayFrequency.Monthly, 2_200_000, false, null, null, null, null, null, null, null, 1, false, false,
            Lanverex.Domain.Payroll.EmployeePayMethod.Cash, null, null, null, false, 0, 0, 0, null, null), 1_750_905);
        _store.Add(e);
        return e;
    }

    /// <summary>
    /// Adds up every concept line with the given code, so a concept that appears several times
    /// still gives one figure, and a missing one gives 0.
    /// </summary>
    private static decimal Amount(PayrollLineDto line, PayrollConcept concept) =>
        line.Concepts.Where(c => c.Code == (int)concept).Sum(c => c.Amount);

    [Fact]
    public async Task A_monthly_run_pays_salary_transport_and_overtime_less_health_and_pension()
    {
        var payroll = Payroll();
        var e = Hire(new DateOnly(2025, 1, 1));
        // Ten extra day hours are recorded for March 2026, before the run that must include them
        // is approved.
        await payroll.SaveNoveltyAsync(_boss, null,
            new SaveNoveltyRequest(e.Id, 2026, 3, 2, NoveltyType.ExtraDay, 10, 0, null, null, 0, null));

        var sheet = await payroll.ApproveAsync(_boss, new PayrollPeriodRequest(PayrollRunType.Regular, 2026, 3, 2));

        var line = Assert.Single(sheet.Lines);
        Assert.Equal(2_200_000m, Amount(line, PayrollConcept.Basic));
        Assert.Equal(249_095m, Amount(line, PayrollConcept.Transport));
        // 125,000 for ten hours is 12,500 an hour, a quarter above the 10,000 hourly rate.
        Assert.Equal(125_000m, Amount(line, PayrollConcept.ExtraDay));
        Assert.Equal(93_000m, Amount(line, PayrollConcept.Health));
        Assert.Equal(93_000m, Amount(line, PayrollConcept.Pension));
        // Earnings are 2,200,000 + 249,095 + 125,000 = 2,574,095; deductions are 93,000 + 93,000 =
        // 186,000; net is the difference, 2,388,095.
        Assert.Equal((2_574_095m, 186_000m, 2_388_095m), (sheet.Earnings, sheet.Deductions, sheet.Net));
        // The approved net is also saved on the stored run.
        Assert.Equal(2_388_095m, _store.Query<PayrollRun>().Single().Net);
    }

    [Fact]
    public async Task A_dismissal_without_just_cause_settles_benefits_vacation_and_indemnity()
    {
        var e = Hire(new DateOnly(2025, 1, 1));

        var sheet = await Payroll().ApproveTerminationAsync(_boss, e.Id,
            new TerminationRequest(new DateOnly(2026, 3, 31), TerminationReason.WithoutJustCause, null, null));

        var line = Assert.Single(sheet.Lines);
        // 90 days of the semester and of the year on 2,449,095 (salary and transport).
        Assert.Equal(612_274m, Amount(line, PayrollConcept.Premium));
        Assert.Equal(612_274m, Amount(line, PayrollConcept.Severance));
        // 18,368 is 3 % of the 612,274 severance, rounded.
        Assert.Equal(18_368m, Amount(line, PayrollConcept.SeveranceInterest));
        // 450 days give 18.75 vacation days; 1.25 years give 30 + 5 days of indemnity.
        Assert.Equal(1_375_000m, Amount(line, PayrollConcept.VacationCompensated));
        Assert.Equal(2_566_667m, Amount(line, PayrollConcept.Indemnity));
        // The net is exactly the sum of the five settled concepts: 612,274 + 612,274 + 18,368 +
        // 1,375,000 + 2,566,667.
        Assert.Equal(5_184_583m, sheet.Net);
        // Approving the settlement also deactivates the employee and records the termination date.
        Assert.Equal((false, new DateOnly(2026, 3, 31)), (e.IsActive, e.TerminationDate));
    }

    [Fact]
    public async Task A_cash_payment_leaves_the_register_and_its_void_brings_it_back()
    {
        var payroll = Payroll();
        Hire(new DateOnly(2025, 1, 1));
        var register = new CashRegister("C1", "Caja 1", Guid.NewGuid());
        _store.Add(register);
        await Cash().OpenAsync(new(Guid.NewGuid(), "ANA", new HashSet<string> { "cash.close" }, "T1", 0),
            new OpenSessionRequest(register.Id, 3_000_000));
        var run = await payroll.ApproveAsync(_boss, new PayrollPeriodRequest(PayrollRunType.Regular, 2026, 3, 2));
        // The payer keeps the boss's identity but holds only payroll.pay.
        var payer = _boss with { Permissions = new HashSet<string> { "payroll.pay" } };

        var payment = Assert.Single(await payroll.PayAsync(payer, run.RunId!.Value, new PayPayrollRequest(null, null, register.Id, null)));

        Assert.Equal(run.Net, payment.Amount);
        // All cash movements in the store net to minus the run's net, so the payment is the only
        // cash that moved.
        Assert.Equal(-run.Net, _store.Query<CashMovement>().Sum(m => m.Signed));
        Assert.Equal(payment.Id, _store.Query<PayrollRun>().Single().Lines.Single().PaymentId);
        // Paying the same run a second time is refused, because its line already carries a
        // payment.
        await Assert.ThrowsAsync<AppException>(() => payroll.PayAsync(payer, run.RunId!.Value, new PayPayrollRequest(null, null, register.Id, null)));

        await payroll.VoidPaymentAsync(payer, payment.Id);

        // After the void the movements net to zero and the line has no payment, so the run could
        // be paid again.
        Assert.Equal(0m, _store.Query<CashMovement>().Sum(m => m.Signed));
        Assert.Null(_store.Query<PayrollRun>().Single().Lines.Single().PaymentId);
    }

    [Fact]
    public async Task A_novelty_of_an_approved_payroll_is_not_changed_through_a_request_naming_an_open_month()
    {
        var payroll = Payroll();
        var e = Hire(new DateOnly(2025, 1, 1));
        var novelty = await payroll.SaveNoveltyAsync(_boss, null,
            new SaveNoveltyRequest(e.Id, 2026, 3, 2, NoveltyType.ExtraDay, 10, 0, null, null, 0, null));
        await payroll.ApproveAsync(_boss, new PayrollPeriodRequest(PayrollRunType.Regular, 2026, 3, 2));

        // The edit names the approved novelty by id but asks for April; it is refused, so a
        // novelty cannot be moved out of an approved month.
        await Assert.ThrowsAsync<AppException>(() => payroll.SaveNoveltyAsync(_boss, novelty.Id,
            new SaveNoveltyRequest(e.Id, 2026, 4, 2, NoveltyType.ExtraDay, 40, 0, null, null, 0, null)));

        // The refused edit changes nothing: the stored quantity is still the original 10.
        Assert.Equal(10m, _store.Query<PayrollNovelty>().Single().Quantity);
    }
}
