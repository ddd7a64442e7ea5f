/*
 * Computes the lines of a payroll run and the warnings to show before it is approved. A regular
 * run loads the year's values, the employees in the run's date range, their novelties for the
 * month and their active recurring items, and passes each employee to PayrollCalculator.Regular.
 * In the second half of the month it also uses the approved first-half run, so withholding and the
 * Solidarity Fund for biweekly employees cover both halves. Premium, severance and
 * severance-interest runs instead send each eligible employee's salary history to
 * BenefitsCalculator. The returned tuple also says whether the year's values are confirmed and
 * whether any biweekly employee is in range.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

public sealed partial class PayrollService
{
    /// <summary>Calcula la corrida y anota en qué casos conviene mirarla otra vez:
    /// los valores del año por confirmar, la primera quincena sin aprobar de la que
    /// dependen la retención del segundo corte y el Fondo de Solidaridad, la EPS o
    /// el fondo que faltan, los retiros y los anticipos por descontar.</summary>
    private async Task<(List<Computed> Computed, List<string> Warnings, bool ValuesConfirmed, bool SecondHalf)> ComputeAsync(
        PayrollRunKind kind, int year, int month, int half, PayrollSettings settings, CancellationToken ct)
    {
        var values     = await YearAsync(year, ct);
        // Rules combine the year's values with the company settings. Only the regular branch uses
        // them.
        var rules      = PayrollRules.From(values, settings);
        var warnings   = new List<string>();
        if (!values.Confirmed)
            warnings.Add(
                $"Los valores de {year} (salario mínimo, auxilio de transporte y UVT) están por confirmar. " +
                "Revíselos con su contador en Nómina › Ajustes de nómina.");

        var (from, to) = Range(kind, year, month, half);
        // The hire-date filter runs in the query. The active-or-terminated check runs in memory,
        // so someone who left on or after the range start is still paid for the days they worked.
        var employees = (await _data.ListAsync(_data.Query<Employee>().Where(e => e.HireDate <= to), ct))
            .Where(e => e.IsActive || e.TerminationDate is { } term && term >= from)
            .ToList();
        // Computed before the first-half filter below, over every employee in range. It is true
        // when at least one employee is paid biweekly.
        var secondHalfIncluded = employees.Any(e => e.Frequency == PayFrequency.Biweekly);

        var computed = new List<Computed>();

        if (kind == PayrollRunKind.Regular)
        {
            // En la primera quincena solo entran los que cobran por quincena.
            if (half == 1) employees = employees.Where(e => e.Frequency == PayFrequency.Biweekly).ToList();
            var ids = employees.Select(e => e.Id).ToList();
            var noveltyRows = await _data.ListAsync(
                _data.Query<PayrollNovelty>()
                  .Where(n => n.Year == year && n.Month == month && ids.Contains(n.EmployeeId)), ct);
            // Keyed by employee and half, so each employee reads the half that PeriodOf returns. A
            // missing key gives an empty sequence, not an error.
            var noveltiesByEmployeeHalf = noveltyRows.ToLookup(n => (n.EmployeeId, n.Half));
            var recurring = (await _data.ListAsync(
                _data.Query<EmployeeRecurringItem>().Where(i => ids.Contains(i.EmployeeId) && i.IsActive), ct))
                .ToLookup(i => i.EmployeeId);

            // Only a second-half run with biweekly employees looks up the approved first half. In
            // every other case this is null and the calculator receives PriorInMonth.None.
            var firstHalf = half == 2 && secondHalfIncluded
                ? await ApprovedRunAsync(PayrollRunKind.Regular, year, month, 1, ct) : null;
            if (half == 2 && secondHalfIncluded && firstHalf is null)
                warnings.Add("La primera quincena de este mes no está aprobada: la retención y el Fondo de Solidaridad de los quincenales se calculan solo con esta.");

            foreach (var e in employees.OrderBy(e => e.FirstName).ThenBy(e => e.LastName))
            {
                var period  = PeriodOf(e, year, month, half);
                var prior   = noveltiesByEmployeeHalf[(e.Id, period.Half)].ToList();
                var earlier = firstHalf?.Lines.FirstOrDefault(l => l.EmployeeId == e.Id);
                // A null result drops the employee from the run. The novelty count is kept
                // alongside the result.
                var r = PayrollCalculator.Regular(e, period, rules, prior, recurring[e.Id].ToList(), earlier is null ? PriorInMonth.None : PriorOf(earlier));
                if (r is not null) computed.Add(new Computed(e, r, prior.Count));
            }

            // Sin la EPS o el fondo de pensión no se puede pagar la planilla:
            // se avisa antes de aprobar.
            foreach (var e in employees.Where(e => e.EpsId is null || (e.PensionFundId is null && !e.Pensioner
                   && e.Contract is not ContractType.Apprenticeship and not ContractType.Internship)))
                warnings.Add($"A {e.FullName} le falta la EPS o el fondo de pensión: complételo en su ficha antes de pagar la planilla.");

            // Quien se retiró dentro del periodo se liquida hasta su último día.
            foreach (var e in employees.Where(e => e.TerminationDate is { } term && term >= from && term < to))
                warnings.Add($"{e.FullName} se retiró el {e.TerminationDate:dd/MM/yyyy}: se liquidan sus días hasta esa fecha.");

            // Anticipos del empleado: si queda saldo sin descontar en esta nómina, se avisa.
            var withAdvances = await _data.ListAsync(
                _data.Query<Lanverex.Domain.Sales.Advance>()
                  .Where(a => a.Party == Lanverex.Domain.Sales.AdvanceParty.Employee
                              && ids.Contains(a.PartyId))
                  .Select(a => a.PartyId), ct);
            // An employee with several advances appears once.
            var hadAdvances = withAdvances.Distinct().ToList();

            // Example: a balance of 500,000 with 200,000 already entered as Advance novelties for
            // this half leaves 300,000 and produces a warning. If the novelties cover the whole
            // balance, no warning is added.
            foreach (var e in employees.Where(e => hadAdvances.Contains(e.Id)))
            {
                var balance = await Lanverex.Application.Retail.AdvanceService.BalanceAsync(
                    _data, Lanverex.Domain.Sales.AdvanceParty.Employee, e.Id, ct);
                // Uses the same half as the employee's payroll line, so only advances discounted
                // in this run are subtracted.
                var discounted = noveltiesByEmployeeHalf[(e.Id, PeriodOf(e, year, month, half).Half)]
                    .Where(n => n.Kind == NoveltyKind.Advance)
                    .Sum(n => n.Amount);
                var remaining = balance - discounted;
                if (remaining > 0m)
                    warnings.Add($"{e.FullName} tiene {remaining:N0} en anticipos sin descontar. Si se descuentan en esta nómina, agregue la novedad «Anticipo».");
            }
        }
        else
        {
            // The range end is the benefits cutoff. EarnsBenefits leaves out anyone who left on or
            // before it.
            var cutoff = to;
            // Ordered by first name only, unlike the regular branch, which also orders by last
            // name.
            foreach (var e in employees.Where(e => EarnsBenefits(e, cutoff)).OrderBy(e => e.FirstName))
            {
                var history = await HistoryAsync(e.Id, from, cutoff, ct);
                var items = new List<ConceptAmount>();
                switch (kind)
                {
                    case PayrollRunKind.Premium:
                        var prima = BenefitsCalculator.Premium(e, from, cutoff, values.MinimumWage, values.TransportAllowance, history);
                        if (prima is not null) items.Add(prima);
                        break;
                    case PayrollRunKind.Severance:
                        var cesantias = BenefitsCalculator.Severance(e, from, cutoff, values.MinimumWage, values.TransportAllowance, history);
                        if (cesantias is not null) items.Add(cesantias);
                        break;
                    default:
                        // Interest is derived from a severance amount computed over the same range
                        // and history.
                        var intereses = BenefitsCalculator.SeveranceInterest(
                            BenefitsCalculator.Severance(e, from, cutoff, values.MinimumWage, values.TransportAllowance, history));
                        if (intereses is not null) items.Add(intereses);
                        break;
                }
                // The first item's Quantity becomes the result's quantity. Employees with no
                // benefit item are skipped, and benefit runs record zero novelties.
                if (items.Count > 0)
                    computed.Add(new Computed(e, PayrollResult.Only(items, (int)items[0].Quantity), 0));
            }

            // Deadline notes are added once per run, not per employee.
            if (kind == PayrollRunKind.Severance)
                warnings.Add("Las cesantías se consignan al fondo de cada empleado a más tardar el 14 de febrero. Registre el pago como transferencia con el número de la consignación.");
            if (kind == PayrollRunKind.SeveranceInterest)
                warnings.Add("Los intereses se pagan directamente al empleado a más tardar el 31 de enero.");
        }
        return (computed, warnings, values.Confirmed, secondHalfIncluded);
    }

    /// <summary>
    /// Prima y cesantías de la corrida: a quien tiene prestaciones y no se retiró hasta el corte
    /// (al que se retiró se le pagaron en su liquidación de contrato).
    /// </summary>
    private static bool EarnsBenefits(Employee e, DateOnly cutoff)
        => BenefitsCalculator.HasBenefits(e) && !(e.TerminationDate is { } end && end <= cutoff);
}
