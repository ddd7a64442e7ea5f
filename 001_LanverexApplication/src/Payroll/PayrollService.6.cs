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
        // The sheet is built from the run id after the transaction has finished, so it reads the
        // saved run rather than the in-memory one.
        var runId = await _tx.RunAsync(async () =>
        {
            var (employee, computed, _) = await ComputeTerminationAsync(employeeId, r, ct);
            var number = await _numbers.NextAsync(SeriesKind.PayrollRun, ct);
            // The period is the year and month of the last day, and it runs from the hire date to
            // the last day.
            var run = new PayrollRun(
                number, PayrollRunKind.Termination, r.LastDay.Year, r.LastDay.Month, 0,
                employee.HireDate, r.LastDay, _clock.UtcNow, actor.UserId,
                $"{CauseName(r.Cause)}. Último día: {r.LastDay:dd/MM/yyyy}. {r.Notes}".Trim());
            await AddLinesAsync(run, [new Computed(employee, computed, 0)], ct);
            _data.Add(run);
            employee.Terminate(r.LastDay);
            Audit(actor, "payroll.termination",
                $"{run.Number} {employee.FullName}: {CauseName(r.Cause)}, neto {run.Net:N0}");
            await _uow.SaveChangesAsync(ct);
            return run.Id;
        }, ct);
        var saved = await RequireRunAsync(runId, ct);
        return await SheetAsync(saved, ct);
    }

    /// <summary>
    /// Any reason not listed here, including values added later, is named "Mutuo acuerdo".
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
    private sealed record Computed(Employee Employee, PayrollResult Result, int Novelties);

}
