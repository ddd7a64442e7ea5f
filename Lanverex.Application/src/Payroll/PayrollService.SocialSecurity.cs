using Lanverex.Contracts;
using Lanverex.Domain.Payroll;
namespace Lanverex.Application.Payroll;

/// <summary>
/// Lo aportado por un empleado en un mes: la composición de los aportes y las
/// novedades que aplican (ingreso, retiro, incapacidad, huelga).
/// </summary>
public sealed record MonthContribution(
    Employee Employee,
    int Days,
    decimal Ibc,
    decimal Health,
    decimal Pension,
    decimal Solidarity,
    decimal EmployerHealth,
    decimal EmployerPension,
    decimal Arl,
    decimal FamilyFund,
    decimal Icbf,
    decimal Sena,
    IReadOnlyList<PayrollNovelty> Novelties,
    IReadOnlyList<PayrollConceptLine> Concepts);

/// <summary>Seguridad social, saldos de vacaciones y liquidación de contrato.</summary>
public sealed partial class PayrollService
{
    /// <summary>
    /// Los aportes del mes calculados de los pagos aprobados — no se guardan por
    /// separado, se deducen de cada nómina.
    /// </summary>
    async Task<List<MonthContribution>> MonthContributionsAsync(
        int year, int month, CancellationToken ct)
    {
        // Only approved regular runs count. Termination runs are left out of the monthly
        // contributions.
        var runs = await _data.ListAsync(_data.Query<PayrollRun>()
            .Where(r => r.Kind == PayrollRunKind.Regular && r.Status == PayrollRunStatus.Approved
                && r.Year == year && r.Month == month), ct);
        var lines = runs.SelectMany(r => r.Lines).ToList();
        var ids = lines.Select(l => l.EmployeeId).Distinct().ToList();
        var employees = await _data.ListAsync(
            _data.Query<Employee>().Where(e => ids.Contains(e.Id)), ct);
        var byEmployee = employees.ToDictionary(e => e.Id);

        var novelties = await _data.ListAsync(_data.Query<PayrollNovelty>()
            .Where(n => n.Year == year && n.Month == month && ids.Contains(n.EmployeeId)), ct);
        // A lookup returns an empty sequence for a missing key, so employees with no novelty get
        // an empty list instead of an error.
        var inMonth = novelties.ToLookup(n => n.EmployeeId);

        // Lines whose employee no longer loads are dropped, so they appear in no total.
        return lines.GroupBy(l => l.EmployeeId)
            .Where(g => byEmployee.ContainsKey(g.Key))
            .Select(g =>
            {
                // The employee's health, pension and solidarity shares come from the deduction
                // concept lines. The employer shares come from the line fields.
                var concepts = g.SelectMany(l => l.Concepts).ToList();
                static decimal Sum(List<PayrollConceptLine> all, PayrollConcept c) =>
                    all.Where(x => x.Concept == c).Sum(x => x.Amount);
                return new MonthContribution(
                    byEmployee[g.Key],
                    Math.Min(30, g.Sum(l => l.Days)),
                    g.Sum(l => l.Ibc),
                    Sum(concepts, PayrollConcept.Health),
                    Sum(concepts, PayrollConcept.Pension),
                    Sum(concepts, PayrollConcept.Solidarity),
                    g.Sum(l => l.EmployerHealth),
                    g.Sum(l => l.EmployerPension),
                    g.Sum(l => l.Arl),
                    g.Sum(l => l.FamilyFund),
                    g.Sum(l => l.Icbf),
                    g.Sum(l => l.Sena),
                    inMonth[g.Key].ToList(),
                    concepts);
            })
            .OrderBy(c => c.Employee.FirstName).ThenBy(c => c.Employee.LastName)
            .ToList();
    }

    /// <summary>
    /// Las novedades de la PILA del mes: cuáles códigos lleva cada empleado en
    /// la planilla y, por tanto, qué modalidad de líneas generar.
    /// </summary>
    static List<string> PilaNovelties(MonthContribution c, int year, int month)
    {
        var codes = new List<string>();
        if (c.Employee.HireDate.Year == year && c.Employee.HireDate.Month == month) codes.Add("ING");
        if (c.Employee.TerminationDate is { } end && end.Year == year && end.Month == month) codes.Add("RET");
        if (c.Novelties.Any(n => n.Kind == NoveltyKind.SickLeave)) codes.Add("IGE");
        if (c.Novelties.Any(n => n.Kind is NoveltyKind.Paternity or NoveltyKind.Maternity)) codes.Add("LMA");
        if (c.Novelties.Any(n => n.Kind is NoveltyKind.Vacation or NoveltyKind.VacationCompensated)) codes.Add("VAC");
        if (c.Novelties.Any(n => n.Kind is NoveltyKind.UnpaidLeave or NoveltyKind.Suspension)) codes.Add("SLN");
        if (c.Novelties.Any(n => n.Kind == NoveltyKind.WorkAccident)) codes.Add("IRL");
        // Overtime, surcharges, commissions and salary bonuses are variable-salary items.
        if (c.Concepts.Any(x => IsReclassifiedOvertime(x.Concept))) codes.Add("VST");
        return codes;
    }

    /// <summary>
    /// Aportes a la seguridad social del mes: se calculan de las nóminas
    /// aprobadas y se totalizan por entidad — EPS, AFP, ARL, caja, ICBF, SENA —
    /// para declarar en la PILA.
    /// </summary>
    public async Task<SocialSecuritySummaryDto> GetSocialSecurityAsync(
        Actor? actor, int year, int month, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.run", "payroll.pay");
        var settings = await EnsureSetupAsync(ct);
        var rows = await MonthContributionsAsync(year, month, ct);
        var entities = (await _data.ListAsync(
            _data.Query<SocialSecurityEntity>(), ct)).ToDictionary(e => e.Id);

        var totals = new List<SocialSecurityEntityTotalDto>();

        void Account(SocialEntityKind kind, Guid? entityId, string unlinkedLabel,
            IEnumerable<MonthContribution> group, Func<MonthContribution, decimal> employee,
            Func<MonthContribution, decimal> employer)
        {
            // An id that is not among the loaded entities is reported like an unassigned one, with
            // an empty legal code.
            var entity = entityId is { } id && entities.TryGetValue(id, out var found) ? found : null;
            var members = group.ToList();
            // Entity totals are rounded from unrounded sums, so they can differ by a few pesos
            // from the sum of the rounded employee rows. Two shares of 0.5 round to 1 each, but
            // 1.0 summed stays 1. The note added further down covers this.
            decimal e = members.Sum(employee), p = members.Sum(employer), t = e + p;
            totals.Add(new SocialSecurityEntityTotalDto(kind,
                entity?.Name ?? unlinkedLabel, entity?.Nit ?? "",
                members.Count, PayrollLaw.Peso(e),
                PayrollLaw.Peso(p), PayrollLaw.Peso(t)));
        }

        // Employees without an EPS share the null key and form a single "sin asignar" total. The
        // same applies to pension funds below.
        foreach (var group in rows.GroupBy(r => r.Employee.EpsId))
            Account(SocialEntityKind.Eps, group.Key, "EPS sin asignar",
                group, c => c.Health, c => c.EmployerHealth);
        foreach (var group in rows.GroupBy(r => r.Employee.PensionFundId))
            Account(SocialEntityKind.Pension, group.Key, "Fondo de pensión sin asignar",
                group, c => c.Pension + c.Solidarity, c => c.EmployerPension);
        // ARL and the family fund are one entity each, taken from settings. Only the employer pays
        // them, so the employee share is 0.
        Account(SocialEntityKind.Arl, settings.ArlId, "ARL sin asignar",
            rows, _ => 0, c => c.Arl);
        Account(SocialEntityKind.FamilyFund, settings.FamilyFundId,
            "Caja de compensación sin asignar", rows, _ => 0, c => c.FamilyFund);

        // ICBF y SENA: parafiscales a cargo del empleador.
        var icbf = rows.Sum(r => r.Icbf);
        var sena = rows.Sum(r => r.Sena);
        // ICBF and SENA are listed under the CompensationFund kind. They are employer-only and
        // count just the employees with a positive amount.
        if (icbf > 0) totals.Add(new SocialSecurityEntityTotalDto(SocialEntityKind.FamilyFund,
            "ICBF", "899999239", rows.Count(r => r.Icbf > 0), 0, icbf, icbf));
        if (sena > 0) totals.Add(new SocialSecurityEntityTotalDto(SocialEntityKind.FamilyFund,
            "SENA", "899999034", rows.Count(r => r.Sena > 0), 0, sena, sena));

        List<string> notes = [];
        if (rows.Count == 0)
            notes.Add("No hay nóminas aprobadas en este mes.");
        if (settings.ArlId is null || settings.FamilyFundId is null)
            notes.Add("Indique la ARL y la caja de compensación en Nómina › Ajustes de nómina.");
        // A missing pension fund is flagged only for non-pensioners with an employer pension
        // contribution.
        if (rows.Any(r => r.Employee.EpsId is null
            || (r.Employee.PensionFundId is null && !r.Employee.Pensioner && r.EmployerPension > 0)))
            notes.Add("Hay empleados sin EPS o fondo de pensión en su ficha.");
        notes.Add("Los valores de la planilla se redondean al pagar: el operador puede mostrar unos pesos de diferencia.");

        // Health and pension add the employee's and the employer's shares, as the entity totals do.
        string Name(Guid? id) => id is { } key && entities.TryGetValue(key, out var found) ? found.Name : "sin asignar";
        var employees = rows.Select(c => new SocialSecurityEmployeeDto(
            c.Employee.Id, c.Employee.FullName,
            c.Employee.DocumentNumber, c.Days,
            PayrollLaw.Peso(c.Ibc), Name(c.Employee.EpsId), Name(c.Employee.PensionFundId),
            PayrollLaw.Peso(c.Health + c.EmployerHealth), PayrollLaw.Peso(c.Pension + c.EmployerPension),
            PayrollLaw.Peso(c.Solidarity), PayrollLaw.Peso(c.Arl),
            PayrollLaw.Peso(c.FamilyFund), PayrollLaw.Peso(c.Icbf),
            PayrollLaw.Peso(c.Sena),
            PilaNovelties(c, year, month))).ToList();

        // The grand total adds the entity totals, including ICBF and SENA.
        return new SocialSecuritySummaryDto(year, month, totals, employees,
            totals.Sum(t => t.Total), notes);
    }

    /// <summary>
    /// Saldos de vacaciones por empleado: días causados, gozados y pendientes,
    /// y el valor de lo pendiente al salario actual.
    /// </summary>
    public async Task<IReadOnlyList<VacationBalanceDto>> GetVacationBalancesAsync(
        Actor? actor, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.employees", "payroll.run");
        var today = await TodayAsync(ct);

        var employees = await _data.ListAsync(_data.Query<Employee>()
            .Where(e => e.IsActive).OrderBy(e => e.FirstName), ct);
        var result = new List<VacationBalanceDto>();
        // Apprentices and interns accrue no vacation, so they get no balance.
        foreach (var e in employees.Where(e => e.Contract
            is not ContractType.Apprenticeship and not ContractType.Internship))
        {
            var (earned, taken) = await VacationAsync(e, today, ct);
            // Days taken beyond days earned give a balance of 0, never a negative one.
            var balance = Math.Max(0m, earned - taken);
            result.Add(new VacationBalanceDto(e.Id, e.FullName, e.HireDate,
                earned, taken, balance, PayrollLaw.Peso(balance * e.Salary / 30m)));
        }
        return result;
    }

    /// <summary>
    /// Días de vacaciones causados a la fecha y los ya pagados en nóminas aprobadas.
    /// </summary>
    async Task<(decimal Earned, decimal Taken)> VacationAsync(
        Employee e, DateOnly asOf, CancellationToken ct)
    {
        // Los días de licencia no remunerada o de huelga no causan vacaciones.
        var unpaid = (await _data.ListAsync(_data.Query<PayrollNovelty>()
            .Where(n => n.EmployeeId == e.Id
                && (n.Kind == NoveltyKind.UnpaidLeave || n.Kind == NoveltyKind.Suspension)), ct))
            .Sum(n => (int)n.Quantity);
        // Taken days come from every approved run of any kind and year, so they accumulate over
        // the whole employment. Runs are queried once per employee.
        var runs = await _data.ListAsync<PayrollRun>(_data.Query<PayrollRun>()
            .Where(r => r.Status == PayrollRunStatus.Approved), ct);
        var taken = runs.SelectMany(r => r.Lines).Where(l => l.EmployeeId == e.Id)
            .SelectMany(l => l.Concepts)
            .Where(c => c.Concept is PayrollConcept.Vacation or PayrollConcept.VacationCompensated)
            .Sum(c => c.Quantity);
        return (BenefitsCalculator.VacationEarned(e, asOf, unpaid), taken);
    }

    /// <summary>
    /// Vista previa de la liquidación de contrato de un empleado, sin guardarla.
    /// </summary>
    public async Task<PayrollSheetDto> PreviewTerminationAsync(
        Actor? actor, Guid employeeId, TerminationRequest r, CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        var (employee, result, novelties) = await ComputeTerminationAsync(employeeId, r, ct);
        // The sheet's year and month come from the last day worked.
        return Sheet(PayrollRunKind.Termination,
            "Liquidación de contrato de " + employee.FullName,
            r.LastDay.Year, r.LastDay.Month, 0,
            employee.HireDate, r.LastDay,
            [Line(employee, result, 0)], novelties, null, null, null, true, false);
    }
}
