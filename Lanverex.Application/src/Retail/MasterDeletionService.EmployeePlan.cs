using Lanverex.Application.Abstractions;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Borrado maestro con sus protecciones: si el maestro está ligado a algo, no se borra sino que
/// <i>se conserva</i>.
/// </summary>
public sealed partial class MasterDeletionService
{
    /// <summary>
    /// Planifica el borrado de un empleado: reúne lo que lo impide y decide si se conserva
    /// porque tiene historia (nómina, pagos, documentos electrónicos o anticipos).
    /// </summary>
    private async Task<Plan> PlanEmployeeAsync(Guid id, Actor actor, CancellationToken ct = default)
    {
        // Soft-deleted employees are treated as not found.
        var employee = await _db.FirstOrDefaultAsync(_db.Query<Employee>()
                .Where(e => e.Id == id && e.DeletedUtc == null), ct)
            ?? throw AppException.NotFound("employee.not_found", "El empleado no existe.");

        var usages = new List<string>();
        if (employee.IsActive)
            usages.Add("está activo; retírelo primero (Retirar)");

        // Left as an unexecuted query so Contains below composes it into the run-line lookup
        // instead of loading run IDs first.
        var approved = _db.Query<PayrollRun>()
            .Where(r => r.Status == PayrollRunStatus.Approved)
            .Select(r => r.Id);

        // Only approved lines with positive net and no payment block deletion; zero-net lines
        // never do.
        if (await _db.AnyAsync(_db.Query<PayrollRunLine>()
                .Where(l => l.EmployeeId == id && l.PaymentId == null && l.Net > 0m
                    && approved.Contains(l.RunId)), ct))
            usages.Add("tiene nómina aprobada sin pagar");

        if (await _db.AnyAsync(_db.Query<EmployeeRecurringItem>()
                .Where(i => i.EmployeeId == id && i.IsActive && i.Balance > 0m), ct))
            usages.Add("tiene un préstamo con saldo");

        // Other document statuses do not block, but any document still makes the employee kept.
        if (await _db.AnyAsync(_db.Query<PayrollElectronicDocument>()
                .Where(d => d.EmployeeId == id
                    && (d.Status == ElectronicStatus.Pending
                        || d.Status == ElectronicStatus.Sent
                        || d.Status == ElectronicStatus.Rejected)), ct))
            usages.Add("tiene nómina electrónica sin validar por la DIAN");

        // con historia (nómina, pagos, documentos o anticipos) se conserva en lugar de borrarse
        var keeps = await _db.AnyAsync(_db.Query<PayrollRunLine>().Where(l => l.EmployeeId == id), ct)
            || await _db.AnyAsync(_db.Query<PayrollPayment>().Where(p => p.EmployeeId == id), ct)
            || await _db.AnyAsync(_db.Query<PayrollElectronicDocument>().Where(d => d.EmployeeId == id), ct)
            || await _db.AnyAsync(_db.Query<Advance>().Where(a => a.PartyId == id), ct);

        // The deletion closure captures keeps as computed here, so execution uses the history
        // check made at plan time and does not re-run it.
        return new Plan(employee.FullName, usages, keeps,
            () =>
            {
                if (keeps) employee.MarkDeleted(actor.UserId, _clock.UtcNow); else _db.Remove(employee);
                return Task.CompletedTask;
            });
    }
}
