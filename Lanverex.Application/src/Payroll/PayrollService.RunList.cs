using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

/// <summary>Casos de uso de nómina: empleados, conceptos vigentes, liquidación, pago y finiquito.</summary>
public sealed partial class PayrollService
{
    // ---- Corridas de nómina (cálculo en lote y edición de conceptos) ----

    /// <summary>
    /// Últimas corridas de nómina, de la más reciente a la más antigua, con su
    /// etiqueta y la cantidad de líneas aún sin pagar. La liquidación de contrato
    /// lleva además el nombre de su empleado.
    /// </summary>
    public async Task<List<PayrollRunSummaryDto>> ListPayrollRunsAsync(CancellationToken ct)
    {
        // Within the same period, runs sort by Kind, then Number. Only 200 are returned.
        var rows = await _data.ListAsync(_data.Query<PayrollRun>()
            .OrderByDescending(r => r.Year).ThenByDescending(r => r.Month).ThenByDescending(r => r.Half)
            .ThenBy(r => r.Kind).ThenBy(r => r.Number)
            .Take(200), ct);
        return rows.Select(Summary).ToList();
    }

    /// <summary>
    /// The termination label takes the first line's employee name, blank when the run has no lines.
    /// Unpaid lines are those without a PaymentId.
    /// </summary>
    private static PayrollRunSummaryDto Summary(PayrollRun r) => new(
            r.Id, r.Number, (PayrollRunType)r.Kind, KindName(r.Kind),
            r.Kind == PayrollRunKind.Termination
                ? $"{RunLabel(r.Kind, r.Year, r.Month, r.Half)}: {r.Lines.FirstOrDefault()?.EmployeeName}"
                : RunLabel(r.Kind, r.Year, r.Month, r.Half),
            r.Year, r.Month, r.Half, (PayrollRunState)r.Status, r.CreatedUtc, r.Lines.Count,
            r.Net, r.Lines.Count(l => l.PaymentId is null), r.VoidReason);
}
