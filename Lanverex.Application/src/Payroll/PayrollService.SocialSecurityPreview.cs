/*
 * Builds a social security contribution preview for one year and month, optionally limited to a
 * company. It selects that period's payroll runs, splits their lines into regular and
 * extraordinary, and converts each line with MonthContribution.From. Regular lines feed per-entity
 * totals: one row per EPS and per pension fund group, plus single ARL, family fund, ICBF and SENA
 * rows that carry only employer amounts. The employee list holds every regular line plus
 * extraordinary lines for employees with no regular line. Warnings flag a missing EPS, pension
 * fund or company ARL rate, and report how many extraordinary lines there are.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

public sealed partial class PayrollService
{
    public SocialSecurityPreviewDto SocialSecurityPreview(int year, int month, Guid? companyId)
    {
        // The year is padded to four digits and the month to two, so month 3 becomes "03".
        var periodLabel = $"{year:0000}-{month:00}";
        // The period filter runs in memory over the runs listed for the company filter. With no
        // matching run, the preview has zero counts, empty lists and one message.
        var runs = payrolls.List(companyId).Where(r => r.PeriodYear == year && r.PeriodMonth == month).ToArray();
        if (runs.Length == 0)
            return new SocialSecurityPreviewDto(year, month, periodLabel, 0, 0m, [], [], ["No hay liquidaciones en este periodo."]);

        // Entities are keyed by Id for name and NIT lookups, and ToDictionary throws if two
        // entities share an Id.
        var entities = socialSecurityEntities.List(companyId).ToDictionary(e => e.Id);
        var totals = new List<SocialSecurityEntityTotalDto>();
        // Returns null when the id is absent or not among the listed entities.
        string? Name(Guid? id) => id.HasValue && entities.TryGetValue(id.Value, out var e) ? e.Name : null;

        void Add(SocialEntityKind kind, Guid? entityId, string fallback, IEnumerable<MonthContribution> who,
            Func<MonthContribution, decimal> employee, Func<MonthContribution, decimal> employer)
        {
            var people = who.ToList();
            var e = people.Sum(employee);
            var er = people.Sum(employer);
            // A group whose employee plus employer sum is zero or negative adds no total row.
            if (e + er <= 0) return;
            var s = entityId.HasValue && entities.TryGetValue(entityId.Value, out var found) ? found : null;
            // A missing or unknown entity gets the fallback label and a null NIT.
            totals.Add(new SocialSecurityEntityTotalDto(kind, s?.Name ?? fallback, s?.Nit, people.Count, e, er, e + er));
        }

        SocialSecurityEmployeeDto Employee(MonthContribution c) => new(
            c.Employee.Id, c.Employee.FullName, c.Employee.DocumentNumber, c.Days, c.Ibc,
            Name(c.Employee.EpsId), Name(c.Employee.PensionFundId),
            c.Health + c.EmployerHealth, c.Pension + c.EmployerPension, c.Solidarity, c.Arl, c.FamilyFund, c.Icbf, c.Sena,
            PilaNovelties(c, year, month));

        var current = runs.Where(r => r.Type == PayrollRunType.Regular).SelectMany(r => r.Lines).ToArray();
        var extraordinary = runs.Where(r => r.Type == PayrollRunType.Extraordinary).SelectMany(r => r.Lines).ToArray();

        // Employees without an EPS share the Guid.Empty key, which maps to a null entity id, so
        // their row is labelled "EPS".
        var eps = current.GroupBy(l => l.Employee.EpsId ?? Guid.Empty);
        foreach (var g in eps)
            Add(SocialEntityKind.Eps, g.Key == Guid.Empty ? null : g.Key, "EPS", g.Select(MonthContribution.From),
                c => c.Health, c => c.EmployerHealth);

        var pension = current.GroupBy(l => l.Employee.PensionFundId ?? Guid.Empty);
        foreach (var g in pension)
            Add(SocialEntityKind.PensionFund, g.Key == Guid.Empty ? null : g.Key, "Fondo de pensiones", g.Select(MonthContribution.From),
                c => c.Pension, c => c.EmployerPension);

        // Each of these four rows covers all regular lines with a zero employee share.
        Add(SocialEntityKind.Arl, null, "ARL (riesgos laborales)", current.Select(MonthContribution.From), c => 0m, c => c.Arl);
        Add(SocialEntityKind.FamilyFund, null, "Caja de compensacion familiar", current.Select(MonthContribution.From), c => 0m, c => c.FamilyFund);
        Add(SocialEntityKind.Icbf, null, "ICBF", current.Select(MonthContribution.From), c => 0m, c => c.Icbf);
        Add(SocialEntityKind.Sena, null, "SENA", current.Select(MonthContribution.From), c => 0m, c => c.Sena);

        var employees = current.Select(MonthContribution.From).Select(Employee).ToList();
        // An employee who appears in both regular and extraordinary runs is listed once, with the
        // regular figures.
        foreach (var line in extraordinary.Where(l => !current.Any(x => x.EmployeeId == l.EmployeeId)))
            employees.Add(Employee(MonthContribution.From(line)));

        var warnings = new List<string>();
        // This also fires when no EPS row survived, for example when every health amount is zero.
        if (current.Select(MonthContribution.From).Any(c => c.Employee.EpsId is null && c.Health + c.EmployerHealth > 0) || !totals.Any(t => t.Kind == SocialEntityKind.Eps)) warnings.Add("Falta definir la EPS de un empleado; el archivo no se puede presentar completo.");
        if (current.Select(MonthContribution.From).Any(c => c.Employee.PensionFundId is null && c.Pension + c.EmployerPension > 0) || !totals.Any(t => t.Kind == SocialEntityKind.PensionFund)) warnings.Add("Falta definir el fondo de pensiones de un empleado.");
        // A null employer counts as a rate of 0.
        if ((employer?.ArlRate ?? 0m) <= 0m) warnings.Add("Falta definir la ARL de la empresa en Configuracion.");
        // This counts every extraordinary line, including those not added to the employee list.
        if (extraordinary.Length > 0) warnings.Add($"Se incluyen {extraordinary.Length} colaborador(es) de nomina extraordinaria.");

        // The employee count and the IBC total include the added extraordinary employees.
        return new SocialSecurityPreviewDto(year, month, periodLabel, employees.Count, employees.Sum(e => e.Ibc), totals, employees, warnings);
    }
}
