/*
 * Creates or updates an employee's payroll novelty for a pay period and builds the sheet view of a
 * stored payroll run. SaveNoveltyAsync checks the actor's access, resolves the employee and
 * period, and rejects the request in several cases: first-half entries for monthly employees,
 * approved periods, absence dates outside the period, and vacations for apprentices or interns. It
 * then applies the change, checks date overlap against the employee's other novelties, and only
 * then saves. SheetAsync batch-loads the employees and payments a run's lines reference and maps
 * each line through ToLineDto.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

public sealed partial class PayrollService
{
    public async Task<NoveltyDto> SaveNoveltyAsync(Actor actor, Guid? id, SaveNoveltyRequest r, CancellationToken ct = default)
    {
        Begin(actor, "payroll.employees");
        var employee = await RequireEmployeeAsync(r.EmployeeId, ct);
        // Any Half other than 1 or 2 falls back to the second half. For example, Half 0 resolves
        // to the same period as Half 2.
        var period = PeriodOf(employee, r.Year, r.Month, r.Half is 1 or 2 ? r.Half : 2);

        // This checks the raw r.Half, so a monthly employee sending Half 0 passes and lands in the
        // second half.
        if (employee.Frequency == PayFrequency.Monthly && r.Half == 1)
        {
            throw new AppException(AppErrorKind.Validation, "novelty.monthly",
                employee.FullName + " es de pago mensual: registre la novedad en la nómina de fin de mes.");
        }

        // Locking is checked per run half, so an approved run blocks every novelty for that
        // employee in the matching half.
        var locked = await LockedEmployeesAsync(r.Year, r.Month, RunHalfOf(period.Half), ct);
        if (locked.Contains(employee.Id))
        {
            throw AppException.Conflict("novelty.locked", "La nómina de ese periodo ya está aprobada. Anúlela para cambiar las novedades.");
        }

        var kind = (NoveltyKind)r.Kind;
        // Only absence kinds are bound to the period dates. In a 1–15 period, an absence ending on
        // the 16th is rejected.
        if (PayrollNovelty.IsAbsence(kind) && (r.From < period.From || r.To > period.To))
        {
            throw new AppException(AppErrorKind.Validation, "novelty.outside",
                $"Las fechas deben quedar dentro del periodo ({period.From:dd/MM} al {period.To:dd/MM}). Si sigue en el siguiente, regístrelo allá como continuación.");
        }

        if (kind == NoveltyKind.Vacation && employee.Contract is ContractType.Apprenticeship or ContractType.Internship)
        {
            throw new AppException(AppErrorKind.Validation, "novelty.trainee", "Los aprendices y practicantes no tienen vacaciones.");
        }

        PayrollNovelty novelty;
        try
        {
            if (id is Guid existing)
            {
                novelty = await _data.FirstOrDefaultAsync(_data.Query<PayrollNovelty>().Where(n => n.Id == existing), ct)
                    ?? throw AppException.NotFound("novelty.not_found", "Novedad no encontrada.");
                // An update must stay on the same employee, year, month and run half. Update takes
                // no kind, so the stored kind never changes.
                if (novelty.EmployeeId != employee.Id || novelty.Year != r.Year || novelty.Month != r.Month || RunHalfOf(novelty.Half) != RunHalfOf(period.Half))
                {
                    throw new AppException(AppErrorKind.Validation, "novelty.mismatch",
                        "La novedad no corresponde a ese empleado o periodo.");
                }
                novelty.Update(r.Quantity, r.Amount, r.From, r.To, r.PriorDays, r.Notes);
            }
            else
            {
                novelty = new PayrollNovelty(employee.Id, r.Year, r.Month, period.Half, kind, r.Quantity, r.Amount,
                    r.From, r.To, r.PriorDays, r.Notes, actor.UserId);
                _data.Add(novelty);
            }
        }
        catch (DomainException ex)
        {
            // Domain rule failures from the constructor or Update surface as validation errors
            // that keep the domain code.
            throw new AppException(AppErrorKind.Validation, ex.Code, ex.Message);
        }

        // The novelty itself is excluded, so an update never collides with its own stored dates.
        // This filter matches the exact half, unlike the run-half comparison above.
        var others = await _data.ListAsync(_data.Query<PayrollNovelty>().Where(n =>
            n.EmployeeId == employee.Id &&
            n.Year == r.Year &&
            n.Month == r.Month &&
            n.Half == period.Half &&
            n.Id != novelty.Id), ct);

        // Overlap is inclusive and checked only when both dates are set. For example, 5–10 against
        // 10–12 collides on day 10.
        if (novelty.From is DateOnly f && novelty.To is DateOnly t &&
            others.Any(o => o.From <= t && o.To >= f))
        {
            throw AppException.Conflict("novelty.overlap", "Esas fechas se cruzan con otra ausencia del mismo empleado.");
        }

        // Nothing is persisted before this point, so any earlier exception leaves the new or
        // edited novelty unsaved.
        await _uow.SaveChangesAsync(ct);
        return ToDto(novelty, employee.FullName, false);
    }

    private async Task<PayrollSheetDto> SheetAsync(PayrollRun run, CancellationToken ct)
    {
        // Two batched queries replace one lookup per line. Lines whose employee or payment no
        // longer loads simply map with nulls.
        var ids = run.Lines.Select(l => l.EmployeeId).ToList();
        var employees = (await _data.ListAsync(_data.Query<Employee>().Where(e => ids.Contains(e.Id)), ct))
            .ToDictionary(e => e.Id);

        var paymentIds = run.Lines
            .Where(l => l.PaymentId != null)
            .Select(l => l.PaymentId!.Value)
            .ToList();
        var payments = (await _data.ListAsync(_data.Query<PayrollPayment>().Where(p => paymentIds.Contains(p.Id)), ct))
            .ToDictionary(p => p.Id);

        var lines = run.Lines
            .OrderBy(l => l.EmployeeName)
            .Select(l => ToLineDto(l, employees, payments))
            .ToList();

        var notes = new List<string>();
        // The void reason is listed before the run's own notes.
        if (run.Status == PayrollRunStatus.Voided)
        {
            notes.Add("Anulada: " + run.VoidReason);
        }
        if (run.Notes != null)
        {
            notes.Add(run.Notes);
        }

        return Sheet(run.Kind, RunLabel(run.Kind, run.Year, run.Month, run.Half), run.Year, run.Month, run.Half,
            run.From, run.To, lines, notes, run.Id, run.Number, (PayrollRunState)run.Status, true, false);
    }

    /// <summary>
    /// A stored line keeps the name, document and salary of its run; position and contact come
    /// from the employee, and the method from the payment once paid.
    /// </summary>
    private static PayrollLineDto ToLineDto(PayrollRunLine l, Dictionary<Guid, Employee> employees,
        Dictionary<Guid, PayrollPayment> payments)
    {
        var e = employees.GetValueOrDefault(l.EmployeeId);
        var payment = l.PaymentId is { } id ? payments.GetValueOrDefault(id) : null;
        // The pay method comes from the payment once paid, otherwise from the employee's current
        // setting, and defaults to Cash when neither exists.
        return new PayrollLineDto(l.Id, l.EmployeeId, l.EmployeeName, l.DocumentNumber, e?.Position, l.Salary, l.Days,
            l.Earnings, l.Deductions, l.Net, l.Ibc, l.EmployerContributions, l.Provisions,
            Concepts(l.Concepts.Select(c => new ConceptAmount(c.Concept, c.Detail, c.Quantity, c.Amount, c.SourceId))), 0,
            (Lanverex.Contracts.EmployeePayMethod)(payment?.Method ?? e?.PayMethod ?? Lanverex.Domain.Payroll.EmployeePayMethod.Cash),
            l.PaymentId, payment?.Number, l.PaidUtc, e?.Email, e?.Phone);
    }
}
