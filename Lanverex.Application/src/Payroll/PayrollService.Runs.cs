using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Sales;
using EmployeePayMethod = Lanverex.Domain.Payroll.EmployeePayMethod;

namespace Lanverex.Application.Payroll;

/// <summary>
/// Nómina (Código Sustantivo del Trabajo, normativa vigente). El motor de
/// cálculo ES el dominio (Lanverex.Domain.Payroll); este servicio carga,
/// librea y persiste los cálculos atómicamente.
/// </summary>
public sealed partial class PayrollService
{
    // ---- Consulta: las liquidaciones cerradas --------------------------

    private async Task<BenefitHistory> HistoryAsync(Guid employeeId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Only approved monthly runs lying wholly inside [from, to] count. A run that crosses either
        // bound is left out.
        var closed = await _data.ListAsync(_data.Query<PayrollRun>()
            .Where(r => r.Kind == PayrollRunKind.Regular && r.Status == PayrollRunStatus.Approved
                        && r.From >= from && r.To <= to), ct);
        var lines = closed.SelectMany(r => r.Lines).Where(l => l.EmployeeId == employeeId).ToList();
        // Leave quantities are cast to int before summing, so a quantity of 1.5 counts as 1.
        var licenses = (await _data.ListAsync(_data.Query<PayrollNovelty>()
            .Where(n => n.EmployeeId == employeeId
                        && (n.Kind == NoveltyKind.PaidLeave || n.Kind == NoveltyKind.Maternity)
                        && n.From >= from && n.To <= to), ct)).Sum(n => (int)n.Quantity);
        return new BenefitHistory(
            lines.Sum(l => l.Days),
            lines.SelectMany(l => l.Concepts).Where(c => PayrollConcepts.IsSalary(c.Concept)
                || IsTransportAllowance(c.Concept) || IsReclassifiedOvertime(c.Concept)).Sum(c => c.Amount),
            lines.SelectMany(l => l.Concepts).Where(c => IsReclassifiedOvertime(c.Concept)).Sum(c => c.Amount),
            licenses);
    }

    private static bool IsTransportAllowance(PayrollConcept c) => c == PayrollConcept.Transport;

    /// <summary>El pago variable que cuenta como salario para las prestaciones: horas extra,
    /// recargos, comisiones y bonificaciones salariales.</summary>
    private static bool IsReclassifiedOvertime(PayrollConcept c) => c is PayrollConcept.ExtraDay
        or PayrollConcept.ExtraNight or PayrollConcept.NightSurcharge or PayrollConcept.SundaySurcharge
        or PayrollConcept.SundayExtraDay or PayrollConcept.SundayExtraNight or PayrollConcept.SundayNightSurcharge
        or PayrollConcept.Commission or PayrollConcept.SalaryBonus;

    public async Task<IReadOnlyList<PayrollRunSummaryDto>> GetRunsAsync(Actor actor, int? year, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.run", "payroll.pay");
        IQueryable<PayrollRun> q = _data.Query<PayrollRun>();
        if (year.HasValue)
            q = q.Where(r => r.Year == year.Value);
        // Newest first, capped at 200. With no year given, this is the latest 200 runs of any
        // year.
        var runs = await _data.ListAsync(q.OrderByDescending(r => r.CreatedUtc).Take(200), ct);
        return runs.Select(Summary).ToList();
    }

    public async Task<PayrollSheetDto> GetRunAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.run", "payroll.pay");
        var run = await RequireRunAsync(id, ct);
        return await SheetAsync(run, ct);
    }

    private async Task<PayrollRun> RequireRunAsync(Guid id, CancellationToken ct) =>
        await _data.FirstOrDefaultAsync(_data.Query<PayrollRun>().Where(r => r.Id == id), ct)
        ?? throw AppException.NotFound("payroll.not_found", "Nómina no encontrada.");

    /// <summary>
    /// Sheet totals are always the sums of the given lines, so they match the lines shown.
    /// </summary>
    private static PayrollSheetDto Sheet(PayrollRunKind kind, string label, int year, int month, int half,
        DateOnly from, DateOnly to, IReadOnlyList<PayrollLineDto> lines, IReadOnlyList<string> warnings,
        Guid? runId, string? number, PayrollRunState? state, bool yearConfirmed, bool hasBiweekly) => new(
        (PayrollRunType)kind, label, year, month, half, from, to, lines,
        lines.Sum(l => l.Earnings), lines.Sum(l => l.Deductions), lines.Sum(l => l.Net),
        lines.Sum(l => l.EmployerContributions + l.Provisions), warnings, runId, number, state, yearConfirmed, hasBiweekly);

    private static PayrollLineDto Line(Employee e, PayrollResult r, int novelties) => new(
        null, e.Id, e.FullName, e.DocumentNumber, e.Position, e.Salary, r.Days, r.Earnings, r.Deductions, r.Net,
        r.Ibc,
        r.EmployerHealth + r.EmployerPension + r.Arl + r.FamilyFund + r.Icbf + r.Sena,
        r.ProvisionPremium + r.ProvisionSeverance + r.ProvisionInterest + r.ProvisionVacation,
        Concepts(r.Concepts), novelties, (Lanverex.Contracts.EmployeePayMethod)e.PayMethod, null, null, null, e.Email, e.Phone);

    /// <summary>
    /// Earnings come first, because false sorts before true. Then concepts sort by their numeric
    /// code.
    /// </summary>
    private static IReadOnlyList<PayrollConceptDto> Concepts(IEnumerable<ConceptAmount> concepts) =>
        concepts
            .OrderBy(c => PayrollConcepts.IsDeduction(c.Concept))
            .ThenBy(c => (int)c.Concept)
            .Select(c => new PayrollConceptDto((int)c.Concept, PayrollConcepts.Label(c.Concept),
                c.Detail, c.Quantity, c.Amount, PayrollConcepts.IsDeduction(c.Concept)))
            .ToList();

    // ---- Anulación de la liquidación (trazable, nunca borrada) ----------

    /// <summary>Anula la liquidación publicada: las cuotas de préstamo
    /// descontadas se restituyen y, si era una liquidación final, los
    /// trabajadores se reintegran.</summary>
    public async Task VoidRunAsync(Actor actor, Guid id, VoidPayrollRequest r, CancellationToken ct = default)
    {
        Begin(actor, "payroll.run");
        await _tx.RunAsync(async () =>
        {
            // Waits for the lock rather than failing, so a void queues behind a
            // running payment on the same run.
            await _data.LockIdAsync<PayrollRun>(id, ct);
            var run = await RequireRunAsync(id, ct);
            run.Void(r.Reason, _clock.UtcNow);

            // Restituye lo ya devengado de cada préstamo y, si era una
            // liquidación final, reintegra a los trabajadores retirados.
            var sources = run.Lines.SelectMany(l => l.Concepts)
                .Where(c => c.SourceId is not null && c.Concept == PayrollConcept.Loan).ToList();
            var ids = sources.Select(c => c.SourceId!.Value).ToList();
            // Items are loaded in one query. A concept whose item no longer exists is skipped
            // without reverting anything.
            var items = (await _data.ListAsync(_data.Query<EmployeeRecurringItem>().Where(i => ids.Contains(i.Id)), ct))
                .ToDictionary(i => i.Id);
            // Each concept reverts its own amount, so two installments from the same loan in one
            // run are both returned.
            foreach (var c in sources)
                if (items.TryGetValue(c.SourceId!.Value, out var item))
                    item.Revert(c.Amount);
            // Only a final settlement reinstates staff. Every line's employee is reinstated.
            if (run.Kind == PayrollRunKind.Termination)
            {
                foreach (var l in run.Lines)
                    (await RequireEmployeeAsync(l.EmployeeId, ct)).Reinstate();
            }

            // The audit entry is added before SaveChanges so it is stored in the same transaction
            // as the void.
            Audit(actor, "payroll.voided", $"{run.Number}: {r.Reason}");
            await _uow.SaveChangesAsync(ct);
            return true;
        }, ct);
    }

    // ---- Pagos, dispersión y recibos -------------------------------------

    private static string? AccountText(Employee e) => e.AccountNumber is null ? null
        : ($"{e.Bank} {(e.AccountType == BankAccountType.Checking ? "corriente" : "ahorros")} " +
          $"{e.AccountNumber}").Trim();

    public async Task<IReadOnlyList<PayrollPaymentDto>> PayAsync(Actor actor, Guid runId, PayPayrollRequest r,
        CancellationToken ct = default)
    {
        Begin(actor, "payroll.pay");
        var ids = await _tx.RunAsync(async () =>
        {
            // Lock the run before loading it so concurrent pays or voids of the same run are
            // serialized and a line cannot be paid twice.
            await _data.LockIdAsync<PayrollRun>(runId, ct);
            var run = await RequireRunAsync(runId, ct);
            if (run.Status == PayrollRunStatus.Voided)
                throw AppException.Conflict("payroll.voided", "Esta nómina está anulada.");
            // Without LineIds every pending line is paid; paid lines are never paid again.
            var lines = run.Lines.Where(l => l.PaymentId is null && (r.LineIds is null || r.LineIds.Contains(l.Id))).ToList();
            if (lines.Count == 0)
                throw AppException.Conflict("payroll.nothing_to_pay", "No hay empleados pendientes de pago en esta nómina.");
            var employeeIds = lines.Select(l => l.EmployeeId).ToList();
            var employees = (await _data.ListAsync(_data.Query<Employee>().Where(e => employeeIds.Contains(e.Id)), ct))
                .ToDictionary(e => e.Id);
            // A method in the request overrides each employee's own.
            EmployeePayMethod MethodOf(PayrollRunLine l) => r.Method is { } m ? (EmployeePayMethod)m
                : employees.TryGetValue(l.EmployeeId, out var e) ? e.PayMethod : EmployeePayMethod.Cash;

            // El efectivo sale del cajón de una caja con turno abierto, y debe alcanzar para
            // todo lo que se paga en efectivo.
            CashSession? session = null;
            var cash = lines.Where(l => MethodOf(l) == EmployeePayMethod.Cash).Sum(l => l.Net);
            if (cash > 0m)
            {
                if (r.RegisterId is not { } registerId)
                    throw new AppException(AppErrorKind.Validation, "payroll.register", "Indique de qué caja sale el efectivo.");
                session = await _data.FirstOrDefaultAsync(_data.Query<CashSession>()
                    .Where(s => s.RegisterId == registerId && s.Status == CashSessionStatus.Open), ct)
                    ?? throw AppException.Conflict("cash.no_session", "Esa caja no tiene un turno abierto. Pague por transferencia o abra el turno.");
                await _cash.EnsureCashAvailableAsync(actor, session, cash, ct);
            }

            var paid = new List<Guid>();
            foreach (var l in lines)
            {
                var method = MethodOf(l);
                employees.TryGetValue(l.EmployeeId, out var e);
                var number = await _numbers.NextAsync(SeriesKind.PayrollPayment, ct);
                var pay = new PayrollPayment(number, _clock.UtcNow, run.Id, l.Id, l.EmployeeId, l.Net, method,
                    r.Reference ?? (method == EmployeePayMethod.Transfer && e is not null ? AccountText(e) : null),
                    method == EmployeePayMethod.Cash ? session!.Id : null, actor.UserId);
                _data.Add(pay);
                l.MarkPaid(pay.Id, _clock.UtcNow);
                // The cash amount taken from the till is the line's net pay.
                if (method == EmployeePayMethod.Cash)
                    _data.Add(new CashMovement(session!.Id, CashMovementType.Out, l.Net,
                        $"Pago a {l.EmployeeName} — {run.Number}", actor.UserId, actor.DisplayName, _clock.UtcNow, automatic: true));
                paid.Add(pay.Id);
            }
            Audit(actor, "payroll.paid", $"{run.Number}: {paid.Count} trabajadores");
            await _uow.SaveChangesAsync(ct);
            return paid;
        }, ct);
        // Payments are re-read after the transaction returns so the result reflects what was
        // saved.
        return await GetPaymentsByIdsAsync(ids, ct);
    }

    /// <summary>Anula un pago: el trabajador vuelve a estar pendiente y, si el
    /// dinero salió del efectivo, el contraasiento regresa al turno ORIGINAL
    /// (destino conocido; nunca "el abierto" por heurística). Si ese turno ya
    /// se cerró, se rechaza.</summary>
    public async Task VoidPaymentAsync(Actor actor, Guid paymentId, CancellationToken ct = default)
    {
        Begin(actor, "payroll.pay");
        await _tx.RunAsync(async () =>
        {
            // Locking the payment before reading it means a second void of the same payment waits
            // here and then fails the VoidedUtc check below instead of posting a second
            // counter-entry.
            await _data.LockIdAsync<PayrollPayment>(paymentId, ct);
            var payment = await _data.FirstOrDefaultAsync(_data.Query<PayrollPayment>()
                .Where(p => p.Id == paymentId), ct) ?? throw AppException.NotFound("payroll.payment", "Pago no encontrado.");
            if (payment.VoidedUtc is not null)
                throw AppException.Conflict("payroll.payment_voided", "Este pago ya está anulado.");
            // The run is locked too, because the payment's line on that run is cleared below.
            await _data.LockIdAsync<PayrollRun>(payment.RunId, ct);

            // En efectivo el dinero debe volver AL TURNO ORIGINAL.
            // Turno cerrado ⇒ se rechaza: nunca se sacan billetes del
            // cajón de "el abierto".
            if (payment.CashSessionId is { } sid)
            {
                var session = await _data.FirstOrDefaultAsync(_data.Query<CashSession>()
                    .Where(s => s.Id == sid), ct);
                if (session is null || session.Status != CashSessionStatus.Open)
                    throw AppException.Conflict("payroll.session_closed",
                        "El turno de caja de ese pago ya se cerró: no se puede devolver el efectivo desde aquí.");
                // The counter-entry always goes to the payment's own session (sid), recorded by the
                // system, and never to whichever session happens to be open: the cash comes back in.
                _data.Add(new CashMovement(sid, CashMovementType.In, payment.Amount,
                    $"Anulación del pago de nómina {payment.Number}", actor.UserId, actor.DisplayName, _clock.UtcNow, automatic: true));
            }

            payment.Void(_clock.UtcNow);
            var run = await RequireRunAsync(payment.RunId, ct);
            // First throws if the run has no line with this LineId. SaveChanges is never reached,
            // so the payment void is not stored.
            run.Lines.First(l => l.Id == payment.LineId).ClearPayment();
            Audit(actor, "payroll.payment_voided", $"{payment.Number}: {payment.Amount:N0}");
            await _uow.SaveChangesAsync(ct);
            return true;
        }, ct);
    }
}
