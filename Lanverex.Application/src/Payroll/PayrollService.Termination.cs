/*
 * Computes and approves an employee's final contract settlement. ApproveTerminationAsync works
 * inside one transaction: it calls ComputeTerminationAsync, numbers a new Termination run, adds
 * that employee's single line, marks the employee terminated, audits and saves. It then reloads
 * the run and returns its sheet. ComputeTerminationAsync builds the concept amounts: the semester
 * premium, and the year's severance with its interest, each only when no approved run of that kind
 * already holds this employee. It also adds pending vacation paid per day, and an indemnity for
 * dismissal without just cause.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

public sealed partial class PayrollService
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ─────────────────── 7) liquidación de retiro (prestaciones sociales) ───────────────────

    /// <summary>
    /// Liquidación definitiva del contrato: genera el proceso "Retiro" y marca al empleado como retirado.
    /// </summary>
    public async Task<PayrollSheetDto> ApproveTerminationAsync(
        Actor actor, Guid employeeId, TerminationRequest r, CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        var runId = await _tx.RunAsync(async () =>
        {
            // The computation runs inside the transaction, so the active check and the
            // already-paid lookups share it with the writes; the warnings are discarded here.
            var (employee, computed, _) = await ComputeTerminationAsync(employeeId, r, ct);
            var number = await _numbers.NextAsync(SeriesKind.PayrollRun, ct);
            // The run spans hire date to last day, takes its year and month from the last day, and
            // uses half 0; Trim drops the trailing space when Notes is empty.
            var run = new PayrollRun(
                number, PayrollRunKind.Termination, r.LastDay.Year, r.LastDay.Month, 0,
                employee.HireDate, r.LastDay, _clock.UtcNow, actor.UserId,
                $"{CauseName(r.Cause)}. Último día: {r.LastDay:dd/MM/yyyy}. {r.Notes}".Trim());
            await AddLinesAsync(run, [new Computed(employee, computed, 0)], ct);
            _data.Add(run);
            // Once terminated, a repeat call fails the IsActive check in ComputeTerminationAsync
            // with a Conflict.
            employee.Terminate(r.LastDay);
            Audit(actor, "payroll.termination",
                $"{run.Number} {employee.FullName}: {CauseName(r.Cause)}, neto {run.Net:N0}");
            await _uow.SaveChangesAsync(ct);
            return run.Id;
        }, ct);
        // The run is reloaded by id after the transaction commits, and the sheet is built from
        // that reloaded run.
        var saved = await RequireRunAsync(runId, ct);
        return await SheetAsync(saved, ct);
    }

    /// <summary>
    /// Any reason not listed, mutual agreement included, falls to the default label.
    /// </summary>
    public static string CauseName(TerminationReason c) => c switch
    {
        TerminationReason.Resignation => "Renuncia",
        TerminationReason.JustCause => "Despido con justa causa",
        TerminationReason.WithoutJustCause => "Despido sin justa causa",
        TerminationReason.ContractEnded => "Terminación del contrato",
        _ => "Mutuo acuerdo",
    };

    // Cálculo reutilizable por la previsualización y por la aprobación.

    /// <summary>
    /// Liquidación de contrato al último día: prima del semestre y cesantías del año con sus
    /// intereses (las que no se pagaron ya en su corrida), las vacaciones pendientes en dinero y,
    /// en el despido sin justa causa, la indemnización (o la acordada). Los días trabajados del
    /// último periodo se pagan en la nómina de ese periodo.
    /// </summary>
    private async Task<(Employee Employee, PayrollResult Result, List<string> Warnings)> ComputeTerminationAsync(
        Guid employeeId, TerminationRequest r, CancellationToken ct)
    {
        var employee = await RequireEmployeeAsync(employeeId, ct);
        if (!employee.IsActive)
            throw AppException.Conflict("payroll.retired", employee.FullName + " ya está retirado.");
        if (r.LastDay < employee.HireDate)
            throw new AppException(AppErrorKind.Validation, "employee.termination", "El retiro no puede ser antes del ingreso.");
        await EnsureSetupAsync(ct);
        var values = await YearAsync(r.LastDay.Year, ct);
        var items = new List<ConceptAmount>();
        var warnings = new List<string>
        {
            $"Los días trabajados hasta el {r.LastDay:dd/MM/yyyy} se pagan en la nómina de ese periodo.",
        };

        // A benefit already paid in its own run for this employee is not paid again.
        async Task<bool> PaidAsync(PayrollRunKind kind, int month, int half) =>
            (await ApprovedRunAsync(kind, r.LastDay.Year, month, half, ct))?.Lines.Any(l => l.EmployeeId == employee.Id) == true;

        var semester = BenefitsCalculator.SemesterStart(r.LastDay);
        // A semester starting in January maps to the premium run of month 6, half 1; otherwise to
        // month 12, half 2. For example, a last day of 15/09 whose semester starts on 01/07 checks
        // December's premium run.
        var half = semester.Month == 1 ? 1 : 2;
        // The short-circuit means history is fetched only when the premium is still unpaid, and
        // the premium is added only when the calculator returns a value.
        if (!await PaidAsync(PayrollRunKind.Premium, half == 1 ? 6 : 12, half)
            && BenefitsCalculator.Premium(employee, semester, r.LastDay, values.MinimumWage, values.TransportAllowance,
                await HistoryAsync(employee.Id, semester, r.LastDay, ct)) is { } premium)
            items.Add(premium);

        var yearStart = new DateOnly(r.LastDay.Year, 1, 1);
        // Severance is looked up as the December run with half 0 of the last day's year.
        if (!await PaidAsync(PayrollRunKind.Severance, 12, 0))
        {
            var severance = BenefitsCalculator.Severance(employee, yearStart, r.LastDay, values.MinimumWage,
                values.TransportAllowance, await HistoryAsync(employee.Id, yearStart, r.LastDay, ct));
            if (severance is not null) items.Add(severance);
            // Interest is derived from the severance result just computed.
            if (BenefitsCalculator.SeveranceInterest(severance) is { } interest) items.Add(interest);
        }

        var (earned, taken) = await VacationAsync(employee, r.LastDay, ct);
        // Pending days are clamped at zero, so taking more than was earned adds nothing. With 20
        // earned, 5 taken and a salary of 3,000,000, this pays 15 × 100,000 = 1,500,000.
        var pending = Math.Max(0m, earned - taken);
        if (pending > 0m)
            items.Add(new ConceptAmount(PayrollConcept.VacationCompensated,
                $"{pending.ToString("0.##", Culture)} días pendientes × {Money(employee.Salary / 30m)}", pending,
                PayrollLaw.Peso(employee.Salary / 30m * pending)));

        if (r.Cause == TerminationReason.WithoutJustCause)
        {
            var indemnity = BenefitsCalculator.Indemnity(employee, r.LastDay, values.MinimumWage);
            // An agreed amount above zero replaces the calculated indemnity, and it is counted as
            // one unit; null or zero keeps the calculated one.
            if (r.IndemnityOverride is { } agreed and > 0m)
                indemnity = new ConceptAmount(PayrollConcept.Indemnity, "Valor acordado", 1, PayrollLaw.Peso(agreed));
            if (indemnity is not null) items.Add(indemnity);
        }

        // The days reported are the 360-day count from hire date to last day.
        return (employee, PayrollResult.Only(items, PayrollLaw.Days360(employee.HireDate, r.LastDay)), warnings);
    }

    /// <summary>
    /// Termination lines are always built with zero novelties.
    /// </summary>
    private sealed record Computed(Employee Employee, PayrollResult Result, int Novelties);

}
