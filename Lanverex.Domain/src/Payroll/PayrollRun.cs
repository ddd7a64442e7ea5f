/*
 * Holds one payroll period with its employee lines and running totals. The constructor records the
 * period and sets the run to Approved at once. Add appends a line and adds its figures to
 * Earnings, Deductions, Net and EmployerCost in the same step. Void is the only status change, and
 * it refuses a run that is already voided or has any paid line.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Payroll;

/// <summary>A payroll period: run, review, approve, (void). The run is immutable once approved;
/// a wrong quincena is corrected with another run, so the journal stays truthful.</summary>
public class PayrollRun : Entity
{
    /// <summary>
    /// Only Add appends here, and it updates the totals in the same call; Lines exposes the list
    /// read-only.
    /// </summary>
    private readonly List<PayrollRunLine> _lines = [];

    private PayrollRun() { Number = string.Empty; }

    public PayrollRun(string number, PayrollRunKind kind, int year, int month, int half,
                  DateOnly from, DateOnly to, DateTime createdUtc, Guid userId, string? notes = null)
    {
        Number = number; Kind = kind; Year = year; Month = month; Half = half;
        From = from; To = to; CreatedUtc = createdUtc; UserId = userId;
        // Blank notes are stored as null, and any other notes are trimmed.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        Status = PayrollRunStatus.Approved; // computed == approved; the approval event is the same moment
    }

    public string Number { get; private set; }
    public PayrollRunKind Kind { get; private set; }
    public int Year { get; private set; }
    public int Month { get; private set; }
    public int Half { get; private set; }
    public DateOnly From { get; private set; }
    public DateOnly To { get; private set; }
    public PayrollRunStatus Status { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public Guid UserId { get; private set; }
    public string? Notes { get; private set; }
    public DateTime? VoidedUtc { get; private set; }
    public string? VoidReason { get; private set; }

    // Totals (denormalised for the listing; lines are the source of truth).
    public decimal Earnings { get; private set; }
    public decimal Deductions { get; private set; }
    public decimal Net { get; private set; }
    public decimal EmployerCost { get; private set; }

    public IReadOnlyCollection<PayrollRunLine> Lines => _lines;

    public void Add(PayrollRunLine line)
    {
        _lines.Add(line);
        Earnings += line.Earnings; Deductions += line.Deductions;
        // EmployerCost sums employer contributions and provisions: a line with 500,000 of
        // contributions and 300,000 of provisions adds 800,000.
        Net += line.Net; EmployerCost += line.EmployerContributions + line.Provisions;
    }

    public void Void(string reason, DateTime utc)
    {
        // The checks run in this order, so a paid run with a blank reason reports the paid error
        // rather than the missing reason.
        if (Status == PayrollRunStatus.Voided) throw new DomainException("payroll.voided", "Esta nómina ya está anulada.");
        if (_lines.Any(l => l.PaidUtc is not null))
            throw new DomainException("payroll.paid", "Hay empleados con el pago registrado: anule primero sus pagos.");
        if (string.IsNullOrWhiteSpace(reason)) throw new DomainException("payroll.void_reason", "Indique por qué se anula.");
        Status = PayrollRunStatus.Voided; VoidedUtc = utc; VoidReason = reason.Trim();
    }
}
