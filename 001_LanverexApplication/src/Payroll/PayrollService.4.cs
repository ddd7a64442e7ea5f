using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Sales;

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
        // Only posted monthly runs lying wholly inside [from, to] count. A run that crosses either
        // bound is left out.
        var closed = await _data.ListAsync(_data.Query<PayrollRun>()
            .Where(r => r.Kind == PayrollRunKind.Regular && r.Status == RunStatus.Posted
                        && r.From >= from && r.To <= to), ct);
        var lines = closed.SelectMany(r => r.Lines).Where(l => l.EmployeeId == employeeId).ToList();
        // Leave quantities are cast to int before summing, so a quantity of 1.5 counts as 1.
        var licenses = (await _data.ListAsync(_data.Query<PayrollNovelty>()
            .Where(n => n.EmployeeId == employeeId
                        && (n.Kind == NoveltyKind.PaidLeave || n.Kind == NoveltyKind.Maternity)
                        && n.From >= from && n.To <= to), ct)).Sum(n => (int)n.Quantity);
        return new BenefitHistory(
            lines.Sum(l => l.Days),
            lines.SelectMany(l => l.Concepts).Where(c => IsTransportAllowance(c.Concept)).Sum(c => c.Amount),
            lines.SelectMany(l => l.Concepts).Where(c => IsReclassifiedOvertime(c.Concept)).Sum(c => c.Amount),
            licenses);
    }

    public async Task<IReadOnlyList<PayrollRunSummaryDto>> GetRunsAsync(Actor actor, int? year, CancellationToken ct = default)
    {
        BeginRead(actor, "payroll.run", "payroll.pay");
        IQueryable<PayrollRun> q = _data.Query<PayrollRun>();
        if (year.HasValue)
            q = q.Where(r => r.Year == year.Value);
        // Newest first, capped at 200. With no year given, this is the latest 200 runs of any
        // year.
        var runs = await _data.ListAsync(q.OrderByDescending(r => r.CreatedUtc).Take(200), ct);
        // The cash receipt id is shown only once the run has a number.
        return runs.Select(r => new PayrollRunSummaryDto(r.Id, r.Kind, r.Year, r.Month, r.Half, r.Number, r.From, r.To,
            (PayrollRunState)r.Status, r.Voided, r.Employees, r.Earnings, r.Deductions, r.Net, r.EmployerCost,
            r.EmployerContributions, r.Provisions, r.PayrollTax,
            r.PostedUtc, r.Number is null ? null : r.CashReceiptId)).ToList();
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
        lines.Sum(l => l.EmployerCost), warnings, runId, number, state, yearConfirmed, hasBiweekly);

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
            // Waits for the lock (noWait: false) rather than failing, so a void queues behind a
            // running payment on the same run.
            await _data.LockIdAsync<PayrollRun>(id, ct, noWait: false);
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
        : ($"{e.Bank} {(e.AccountType == BankAccountType.Corriente ? "corriente" : "ahorros")} " +
          $"{e.AccountNumber}").Trim();

    public async Task<IReadOnlyList<PayrollPaymentDto>> PayAsync(Actor actor, Guid runId, PayPayrollRequest r,
        CancellationToken ct = default)
    {
        Begin(actor, "payroll.pay");
        var ids = await _tx.RunAsync(async () =>
        {
            // Lock the run before loading it so concurrent pays or voids of the same run are
            // serialized and a line cannot be paid twice.
            await _data.LockIdAsync<PayrollRun>(runId, ct, noWait: false);
            var run = await RequireRunAsync(runId, ct);
            // Payroll pays every pending line. Any other concept pays an advance to the selected
            // Ids, or to all lines when All is set.
            var lines = r.Concept == PaymentConcept.Nomina
                ? run.PayPending(_clock.UtcNow)
                : run.PayAdvance(_clock.UtcNow, r.Ids, r.All);
            var paid = new List<Guid>();
            foreach (var l in lines)
            {
                var e = (await RequireEmployeeAsync(l.EmployeeId, ct)).Account();
                await _data.LockIdAsync<Employee>(e.Id, ct, noWait: false);
                var method = r.Method;
                var pay = run.Register(l, method, r.Adelanto ? PaymentConcept.Adelanto : PaymentConcept.Nomina,
                    r.CashSessionId, r.BankRef, AccountText(e), r.AchBatch, actor.UserId, actor.DisplayName, _clock.UtcNow);
                // El efectivo sale del cajón real y, si el turno está
                // cerrado, se rechaza todo el pago.
                if (method == PaymentMethod.Cash)
                {
                    // A throw anywhere in the loop skips SaveChanges below, so no line from this
                    // call is stored, not only the cash one.
                    if (r.CashSessionId is null)
                        throw AppException.Conflict("payroll.cash_required",
                            "Para el pago en efectivo indica de qué turno de caja sale el dinero.");
                    var db = await _data.FirstOrDefaultAsync(_data.Query<CashSession>()
                        .Where(s => s.Id == r.CashSessionId), ct);
                    if (db is null || db.Status != CashSessionStatus.Open)
                        throw AppException.Conflict("payroll.session_closed",
                            "El turno de caja ya se cerró: elige un turno abierto o paga por otro medio.");
                    // The cash amount taken from the till is the line's net pay.
                    _data.Add(new CashMovement(r.CashSessionId.Value, CashMovementType.Out, l.Net,
                        $"Pago a {l.EmployeeName} — {run.Number}", actor.UserId, actor.DisplayName, _clock.UtcNow));
                }
                paid.Add(pay.Id);
            }
            Audit(actor, r.Concept == PaymentConcept.Nomina ? AuditActions.PayrollPaid : AuditActions.PayrollAdvance,
                $"{run.Number}: {paid.Count} trabajadores, {r.Method}");
            await _uow.SaveChangesAsync(ct);
            return paid;
        }, ct);
        // Payments are re-read after the transaction returns so the result reflects what was
        // saved.
        return await PaymentsAsync(ids, ct);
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
            await _data.LockIdAsync<PayrollPayment>(paymentId, ct, noWait: false);
            var payment = await _data.FirstOrDefaultAsync(_data.Query<PayrollPayment>()
                .Where(p => p.Id == paymentId), ct) ?? throw AppException.NotFound("payroll.payment", "Pago no encontrado.");
            if (payment.VoidedUtc is not null)
                throw AppException.Conflict("payroll.payment_voided", "Este pago ya está anulado.");
            // The run is locked too, because the payment's line on that run is cleared below.
            await _data.LockIdAsync<PayrollRun>(payment.RunId, ct, noWait: false);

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
                // The counter-entry always goes to the payment's own session (sid), flagged as a
                // correction, and never to whichever session happens to be open.
                _data.Add(new CashMovement(sid, CashMovementType.Out, payment.Amount,
                    $"Anulación del pago de nómina {payment.Number}", actor.UserId, actor.DisplayName, _clock.UtcNow, isCorrection: true));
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
