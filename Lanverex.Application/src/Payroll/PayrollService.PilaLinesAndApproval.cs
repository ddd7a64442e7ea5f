/*
 * Builds one employee's monthly social-security contribution record as a single text line, and
 * runs the preview and approval of a payroll period. PreviewAsync and ApproveAsync both normalize
 * the request, derive its date range and label, and call ComputeAsync. The preview returns an
 * already approved run as stored, and otherwise shows computed lines without saving anything.
 * ApproveAsync repeats the approved-run check inside a transaction after locking settings, numbers
 * the run, stores one line per employee and applies the recurring-item amounts each result
 * consumed. Runs are keyed by kind, year, month and half, so Normalize must run before any lookup
 * for stored runs and requests to line up.
 */
namespace Lanverex.Application.Payroll;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using Contracts;
using Abstractions;
using Domain.Cash;
using Domain.Payroll;

/// <summary>
/// Nómina y liquidaciones: la previa del periodo y la aprobación que congela
/// una nómina.
/// </summary>
public sealed partial class PayrollService
{
    /// <summary>
    /// Derives rates and bases from the month's computed amounts, then appends fields in a fixed
    /// order. That order is the record layout, so inserting or moving any call shifts every field
    /// after it. Returns the finished line together with the family-fund base.
    /// </summary>
    private (string line, decimal cajaBase) PilaLine(int sequence, MonthContribution c, int year, int month,
        PayrollSettings settings, string eps, string afp, string ccf, string arl,
        string businessTown)
    {
        var e = c.Employee;
        // Apprentices and interns are exempt: they get no pension, family fund, SENA or ICBF, and
        // only apprentices get a health rate.
        var exento = e.Contract is ContractType.Apprenticeship or ContractType.Internship;
        var nov = PilaNovelties(c, year, month);
        // Absence and maternity quantities are truncated to whole days before they are summed.
        var ausentes = c.Novelties.Where(n => PayrollNovelty.IsAbsence(n.Kind)).Sum(n => (int)n.Quantity);
        var lma = c.Novelties.Where(n => n.Kind == NoveltyKind.Maternity).Sum(n => (int)n.Quantity);
        // Days worked, floored at zero. For example, 30 days with 4 absence days gives 26, and 3
        // days with 5 absence days gives 0.
        var elapsed = Math.Max(0, c.Days - ausentes);

        // Padding to five characters keeps the two slices below from throwing on a short or empty
        // code. The first two characters and the remainder go to separate fields.
        var town = (e.TownCode ?? businessTown ?? "").PadRight(5);
        // Pensioners and exempt contracts get a zero rate. High-risk pension adds ten points to
        // the combined employee and employer rate.
        var pensionRate = e.Pensioner || exento ? 0m : PayrollLaw.EmployeePension + PayrollLaw.EmployerPension + (e.HighRiskPension ? 0.10m : 0m);
        // No employer health share on a non-exempt employee sets health to 4% only, zeroes the
        // SENA and ICBF rates, and writes "S" below.
        var otherThanPrincipal = c.EmployerHealth == 0 && !exento;
        var healthRate = exento ? (e.Contract == ContractType.Apprenticeship ? PayrollLaw.ApprenticeHealth : 0m)
            : PayrollLaw.EmployeeHealth + (otherThanPrincipal ? 0m : PayrollLaw.EmployerHealth);
        var arlRate = PayrollLaw.ArlRate(e.RiskClass);
        // ARL and family-fund bases are recovered by dividing the already computed amounts by
        // their rates and rounding to whole units. For example, an ARL amount of 5,220 at a rate
        // of 0.00522 gives a base of 1,000,000.
        var arlBase = Math.Round(c.Arl / arlRate, 0);
        var cajaBase = exento ? 0m : Math.Round(c.FamilyFund / PayrollLaw.FamilyFund, 0);
        // arlQ holds the pension contribution, IBC times pensionRate, and is written twice below.
        var arlQ = Up100(c.Ibc * pensionRate);
        var baseContrib = Up100(c.Ibc * 0.005m);
        var baseSol = c.Solidarity > 0 ? Up100(c.Solidarity) : 0;
        // The solidarity amount is split: the part up to half a percent of the IBC goes to fsp,
        // and any excess goes to fspExt. If Up100 yields 50,000 and 120,000, fsp is 50,000 and
        // fspExt is 70,000. Zero or negative solidarity leaves both at zero.
        var fsp = baseSol > 0 ? Math.Min(baseContrib, baseSol) : 0m;
        var fspExt = baseSol > 0 ? Math.Max(0, baseSol - baseContrib) : 0m;
        var senaRate = otherThanPrincipal || exento ? 0m : PayrollLaw.Sena;
        var icbfRate = otherThanPrincipal || exento ? 0m : PayrollLaw.Icbf;
        // Surnames and given names are each split into a first word and a remainder, one for each
        // of the two name fields.
        var (ape1, ape2) = SplitName(e.LastName);
        var (nom1, nom2) = SplitName(e.FirstName);

        var s = new StringBuilder(700);
        N(s, 2, 2); N(s, sequence, 5);
        A(s, PilaDocType(e.DocumentType), 2); A(s, e.DocumentNumber, 16);
        A(s, e.Contract switch { ContractType.Apprenticeship => "12", ContractType.Internship => "23", _ => "01" }, 2);
        A(s, e.Pensioner ? "01" : "00", 2);
        A(s, "", 1); A(s, "", 1);
        A(s, town[..2].Trim(), 2); A(s, town[2..].Trim(), 3);
        A(s, ape1, 20); A(s, ape2, 30); A(s, nom1, 20); A(s, nom2, 30);

        // Each novelty marker writes X only when nov contains its code.
        A(s, nov.Contains("ING") ? "X" : "", 1);
        A(s, nov.Contains("RET") ? "X" : "", 1);
        A(s, "", 4); A(s, "", 1); A(s, "", 1);
        A(s, nov.Contains("VST") ? "X" : "", 1);
        A(s, nov.Contains("SLN") ? "X" : "", 1);
        A(s, nov.Contains("IGE") ? "X" : "", 1);
        A(s, nov.Contains("LMA") ? "X" : "",
            1);
        // When both are present, ETA-supported practice takes precedence over university practice.
        A(s, c.Novelties.Any(n => n.Kind == NoveltyKind.EtaSupportedPractice) ? "X"
                  : c.Novelties.Any(n => n.Kind == NoveltyKind.UniversityPractice) ? "L" : "", 1);
        A(s, "", 1); A(s, "", 1);
        // Maternity days are capped at 30 here, but the uncapped count is used for the days field
        // further down.
        N(s, Math.Min(30, lma), 2);

        // Without a pension rate, the fund code, pension days and pension IBC are written blank or
        // zero.
        A(s, pensionRate > 0 ? afp : "", 6);
        A(s, "", 6);
        A(s, eps, 6);
        A(s, "", 6);
        A(s, exento ? "" : ccf, 6);

        N(s, pensionRate > 0 ? c.Days : 0, 2);
        N(s, c.Days, 2);
        // Whenever there is any maternity leave, maternity days replace worked days in this field.
        N(s, lma > 0 ? lma : elapsed, 2);
        N(s, exento ? 0 : c.Days, 2);
        N(s, e.Salary, 9);
        A(s, e.IntegralSalary ? "X" : "F", 1);
        N(s, pensionRate > 0 ? c.Ibc : 0m, 9);
        N(s, c.Ibc, 9);
        N(s, arlBase, 9); N(s, cajaBase, 9);
        Rate(s, pensionRate, 7);
        N(s, arlQ, 9); N(s, 0, 9); N(s, 0, 9);
        N(s, arlQ, 9); N(s, fsp, 9); N(s, fspExt, 9); N(s, 0, 9);
        Rate(s, healthRate, 7); N(s, Up100(c.Ibc * healthRate), 9);
        N(s, 0, 9); A(s, "", 15); N(s, 0, 9); A(s, "", 15); N(s, 0, 9);
        Rate(s, arlRate, 9); N(s, 1, 9); N(s, Up100(arlBase * arlRate), 9);
        Rate(s, exento ? 0m : PayrollLaw.FamilyFund, 7); N(s, Up100(cajaBase * (exento ? 0m : PayrollLaw.FamilyFund)), 9);
        Rate(s, senaRate, 7); N(s, Up100(cajaBase * senaRate), 9);
        Rate(s, icbfRate, 7); N(s, Up100(cajaBase * icbfRate), 9);
        Rate(s, 0, 7); N(s, 0, 9); Rate(s, 0, 7); N(s, 0, 9);
        // The otherThanPrincipal case writes S; every other line writes N.
        A(s, "", 2); A(s, "", 16); A(s, otherThanPrincipal ? "S" : "N", 1);
        A(s, arl, 6); A(s, e.RiskClass.ToString(CultureInfo.InvariantCulture), 1);
        A(s, e.HighRiskPension ? "1" : "", 1);

        // Entry and exit dates are written only when the matching novelty is present. The pairs
        // that follow take the earliest start and the latest end of each novelty group.
        Date(s, nov.Contains("ING") ? e.HireDate : null);
        Date(s, nov.Contains("RET") ? e.TerminationDate : null);
        Date(s, null);
        Date(s, RealPeriod(new[] { NoveltyKind.Vacation, NoveltyKind.VacationCompensated }, c));
        Date(s, RealPeriodEnd(new[] { NoveltyKind.Vacation, NoveltyKind.VacationCompensated }, c));
        Date(s, RealPeriod(new[] { NoveltyKind.Paternity }, c));
        Date(s, RealPeriodEnd(new[] { NoveltyKind.Paternity }, c));
        Date(s, RealPeriod(new[] { NoveltyKind.SickLeave, NoveltyKind.WorkAccident }, c));
        Date(s, RealPeriodEnd(new[] { NoveltyKind.SickLeave, NoveltyKind.WorkAccident }, c));
        Date(s, RealPeriod(new[] { NoveltyKind.EtaSupportedPractice, NoveltyKind.UniversityPractice }, c));
        Date(s, RealPeriodEnd(new[] { NoveltyKind.EtaSupportedPractice, NoveltyKind.UniversityPractice }, c));
        Date(s, null); Date(s, null);
        Date(s, RealPeriod(new[] { NoveltyKind.Maternity }, c));
        Date(s, RealPeriodEnd(new[] { NoveltyKind.Maternity }, c));
        N(s, exento ? 0 : cajaBase, 9); N(s, 0, 3);
        A(s, "", 10);
        // A missing activity code becomes all zeros, and shorter codes are left-padded with zeros
        // to seven characters.
        A(s, (settings.ArlActivityCode ?? "").PadLeft(7, '0'), 7);
        return (s.ToString(), cajaBase);
    }

    /// <summary>
    /// Splits at the first space only. "De La Cruz" gives ("De", "La Cruz"), a single word gives
    /// that word with null, and an empty string gives ("", null).
    /// </summary>
    private static (string, string?) SplitName(string names)
    {
        var parts = names.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0 ? ("", null) : (parts[0], parts.Length > 1 ? parts[1] : null);
    }

    /// <summary>
    /// Any kind other than the four named ones falls through to the contract-liquidation name.
    /// </summary>
    private static string KindName(PayrollRunKind k) => k switch
    {
        PayrollRunKind.Regular => "Nómina", PayrollRunKind.Premium => "Prima",
        PayrollRunKind.SeveranceInterest => "Intereses de cesantías",
        PayrollRunKind.Severance => "Cesantías", _ => "Liquidación de contrato",
    };

    /// <summary>
    /// Regular runs take their label from PayrollPeriod, passing 0 rather than 2 for the second
    /// half. Premium labels treat every half other than 1 as the second semester.
    /// </summary>
    private static string RunLabel(PayrollRunKind kind, int year, int month, int half) => kind switch
    {
        PayrollRunKind.Regular => half == 1 ? new PayrollPeriod(year, month, 1).Label
                                            : new PayrollPeriod(year, month, 0).Label,
        PayrollRunKind.Premium => $"Prima del {(half == 1 ? "primer" : "segundo")} semestre de {year}",
        PayrollRunKind.Severance => $"Cesantías de {year}",
        PayrollRunKind.SeveranceInterest => $"Intereses de cesantías de {year}",
        _ => $"Liquidación de contrato ({PayrollPeriod.MonthName(month)} {year})",
    };

    /// <summary>Previa del periodo, simulada: la misma aprobación menos escribir.</summary>
    public async Task<PayrollSheetDto> PreviewAsync(Actor actor, PayrollPeriodRequest r, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.run", "payroll.pay");
        var settings = await EnsureSetupAsync(ct);
        var (kind, year, month, half) = Normalize(r);

        // Lo ya aprobado se muestra tal cual.
        var approved = await ApprovedRunAsync(kind, year, month, half, ct);
        if (approved is not null)
            return await SheetAsync(approved, ct);

        // Nothing is saved here; the computed lines and warnings feed the sheet directly. The
        // three null arguments stay unset because no run exists yet.
        var (computed, warnings, confirmed, biweekly) = await ComputeAsync(kind, year, month, half, settings, ct);
        var (from, to) = Range(kind, year, month, half);
        return Sheet(kind, RunLabel(kind, year, month, half), year, month, half, from, to,
            computed.Select(c => Line(c.Employee, c.Result, c.Novelties)).ToList(), warnings,
            null, null, null, yearConfirmed: confirmed, hasBiweekly: biweekly);
    }

    /// <summary>
    /// Aprueba una nómina: congela lo de cada empleado y saca el consecutivo.
    /// </summary>
    public async Task<PayrollSheetDto> ApproveAsync(Actor actor, PayrollPeriodRequest r, CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        var settings = await EnsureSetupAsync(ct);
        var (kind, year, month, half) = Normalize(r);

        Guid runId;
        try
        {
            runId = await _tx.RunAsync(async () =>
            {
                // Settings are locked before the approved-run check, so the check, the numbering
                // and the insert all happen after the lock within one transaction.
                await _data.LockAsync(settings, ct);
                var prior = await ApprovedRunAsync(kind, year, month, half, ct);
                if (prior is not null) throw AlreadyApproved(prior.Number);

                var (computed, _, _, _) = await ComputeAsync(kind, year, month, half, settings, ct);
                // An empty period is rejected before any number is taken from the series.
                if (computed.Count == 0)
                    throw new AppException(AppErrorKind.Validation, "payroll.empty", "No hay empleados para liquidar en este periodo.");
                var (from, to) = Range(kind, year, month, half);
                var number = await _numbers.NextAsync(SeriesKind.PayrollRun, ct);

                var run = new PayrollRun(number, kind, year, month, half, from, to, _clock.UtcNow, actor.UserId);
                await AddLinesAsync(run, computed, ct);
                // The lines and the recurring-item updates are made before SaveChangesAsync, so
                // they are saved together with the run. The audit text reads run.Net only after
                // the lines have been added.
                _data.Add(run);
                Audit(actor, "payroll.approved",
                    $"{run.Number} {RunLabel(kind, year, month, half)}: {computed.Count} empleados, neto {run.Net:N0}");

                await _uow.SaveChangesAsync(ct);
                return run.Id;
            }, ct);
        }
        catch (Exception e) when (_tx.UniqueViolation(e) is not null)
        {
            throw AlreadyApproved((await ApprovedRunAsync(kind, year, month, half, ct))?.Number ?? "");
        }

        // The sheet is read back by id only after the transaction has finished.
        return await SheetAsync(await RequireRunAsync(runId, ct), ct);
    }

    private static AppException AlreadyApproved(string number)
        => AppException.Conflict("payroll.already_approved",
            "Este periodo ya tiene una nómina aprobada (" + number + "). Anúlela si necesita corregirla.");

    /// <summary>
    /// Loads every recurring item referenced by any employee result in a single query, adds one
    /// line per employee, then applies each (id, amount) pair. An id with no stored item is
    /// skipped, and an id listed more than once is applied once per listing.
    /// </summary>
    private async Task AddLinesAsync(PayrollRun run, IReadOnlyList<Computed> computed, CancellationToken ct)
    {
        var applied = computed.SelectMany(c => c.Result.RecurringApplied).ToList();
        var ids = applied.Select(a => a.Item1).ToList();
        var items = (await _data.ListAsync(_data.Query<EmployeeRecurringItem>().Where(i => ids.Contains(i.Id)), ct))
            .ToDictionary(i => i.Id);

        foreach (var c in computed)
            run.Add(new PayrollRunLine(run.Id, c.Employee, c.Result));

        foreach (var (id, amount) in applied)
            if (items.TryGetValue(id, out var item))
                item.Apply(amount);
    }

    /// <summary>
    /// Years outside 2020–2100 are rejected. Regular runs keep the month and turn any half other
    /// than 1 into 2. Premium ignores the month: half 1 maps to June, and anything else maps to
    /// December with half 2. Severance and interest always use December with half 0. All other
    /// kinds, including unknown values, are refused.
    /// </summary>
    private static (PayrollRunKind kind, int year, int month, int half) Normalize(PayrollPeriodRequest r)
    {
        var kind = (PayrollRunKind)r.Kind;
        if (r.Year < 2020 || r.Year > 2100)
            throw new AppException(AppErrorKind.Validation, "payroll.year", "Año no válido.");
        switch (kind)
        {
            case PayrollRunKind.Regular:
                if (r.Month < 1 || r.Month > 12)
                    throw new AppException(AppErrorKind.Validation, "payroll.month", "Mes no válido.");
                return (kind, r.Year, r.Month, r.Half == 1 ? 1 : 2);
            case PayrollRunKind.Premium:
                return (kind, r.Year, r.Half == 1 ? 6 : 12, r.Half == 1 ? 1 : 2);
            case PayrollRunKind.SeveranceInterest:
            case PayrollRunKind.Severance:
                return (kind, r.Year, 12, 0);
            default:
                throw new AppException(AppErrorKind.Validation, "payroll.kind",
                    "La liquidación de contrato se hace desde la ficha del empleado.");
        }
    }

    /// <summary>
    /// A regular second half spans the whole month from day 1, so February 2024 gives the 1st to
    /// the 29th, while a first half ends on the 15th. Premium starts on January 1 or July 1 and
    /// ends at the semester end. Every other kind covers the calendar year.
    /// </summary>
    private static (DateOnly from, DateOnly to) Range(PayrollRunKind kind, int year, int month, int half) => kind switch
    {
        PayrollRunKind.Regular => half == 1
            ? (new DateOnly(year, month, 1), new DateOnly(year, month, 15))
            : (new DateOnly(year, month, 1), new DateOnly(year, month, DateTime.DaysInMonth(year, month))),
        PayrollRunKind.Premium => (new DateOnly(year, half == 1 ? 1 : 7, 1), BenefitsCalculator.SemesterEnd(year, half)),
        _ => (new DateOnly(year, 1, 1), new DateOnly(year, 12, 31)),
    };

    /// <summary>
    /// Only runs in Approved status match, so a run of the same period in any other status does not
    /// block a new approval.
    /// </summary>
    private async Task<PayrollRun?> ApprovedRunAsync(PayrollRunKind kind, int year, int month, int half, CancellationToken ct)
        => await _data.FirstOrDefaultAsync(_data.Query<PayrollRun>().Where(x =>
            x.Kind == kind && x.Year == year && x.Month == month && x.Half == half
            && x.Status == PayrollRunStatus.Approved), ct);

    /// <summary>
    /// Condenses a stored line into PriorInMonth: earnings and IBC as stored, health and pension
    /// concepts summed together, then the solidarity and withholding totals.
    /// </summary>
    private static PriorInMonth PriorOf(PayrollRunLine l) => new(
        l.Earnings, l.Ibc,
        l.Concepts.Where(c => c.Concept is PayrollConcept.Health or PayrollConcept.Pension).Sum(c => c.Amount),
        l.Concepts.Where(c => c.Concept == PayrollConcept.Solidarity).Sum(c => c.Amount),
        l.Concepts.Where(c => c.Concept == PayrollConcept.Withholding).Sum(c => c.Amount));

    /// <summary>Fecha mínima de las novedades de los tipos dados (inicio de la ausencia/periodo).</summary>
    private static DateOnly? RealPeriod(NoveltyKind[] kinds, MonthContribution c) =>
        c.Novelties.Where(n => kinds.Contains(n.Kind)).Min(n => n.From);

    /// <summary>Fecha máxima de las novedades de los tipos dados (fin del periodo).</summary>
    private static DateOnly? RealPeriodEnd(NoveltyKind[] kinds, MonthContribution c) =>
        c.Novelties.Where(n => kinds.Contains(n.Kind)).Max(n => n.To);
}
