/*
 * Turns one employee's payroll calculation into stored records and tracks its payment.
 * PayrollRunLine copies the employee's data and a PayrollResult into a run line, creates one
 * PayrollConceptLine per concept and totals them into earnings, deductions and net. PayrollPayment
 * records the money handed over for a line. MarkPaid and ClearPayment on the line set or remove
 * the link to that payment. Void only stamps the payment's own voided time and does not touch the
 * line.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Payroll;

/// <summary>Línea del corrido: lo que se le calculó a un empleado.</summary>
public class PayrollRunLine : Entity
{
    /// <summary>
    /// Name, document number and salary are copied from the employee, so the line keeps the values
    /// used in this run.
    /// </summary>
    public PayrollRunLine(Guid runId, Employee employee, PayrollResult result)
    {
        RunId = runId;
        EmployeeId = employee.Id;
        EmployeeName = employee.FullName;
        DocumentNumber = employee.DocumentNumber;
        Salary = employee.Salary;
        Days = result.Days;
        Ibc = result.Ibc;
        EmployerHealth = result.EmployerHealth;
        EmployerPension = result.EmployerPension;
        Arl = result.Arl;
        FamilyFund = result.FamilyFund;
        Icbf = result.Icbf;
        Sena = result.Sena;
        ProvisionPremium = result.ProvisionPremium;
        ProvisionSeverance = result.ProvisionSeverance;
        ProvisionInterest = result.ProvisionInterest;
        ProvisionVacation = result.ProvisionVacation;

        // Each concept goes to Deductions or Earnings according to PayrollConcepts.IsDeduction,
        // and amounts are added as they come, so a negative amount lowers its side.
        foreach (var c in result.Concepts)
        {
            _concepts.Add(new PayrollConceptLine(Id, c.Concept, c.Detail, c.Quantity, c.Amount, c.SourceId));
            if (PayrollConcepts.IsDeduction(c.Concept)) Deductions += c.Amount;
            else Earnings += c.Amount;
        }
        // Example: earnings of 1,500,000 and 100,000 with a deduction of 64,000 give Net
        // 1,536,000. Net is computed only here, because concepts are added only in this
        // constructor.
        Net = Earnings - Deductions;
    }

    /// <summary>
    /// Parameterless constructor for loading; it only sets the strings so they are not null.
    /// </summary>
    private PayrollRunLine()
    {
        EmployeeName = DocumentNumber = string.Empty;
    }

    /// <summary>
    /// The only store of concept lines, exposed read-only through Concepts.
    /// </summary>
    private readonly List<PayrollConceptLine> _concepts = [];

    public Guid RunId { get; private set; }
    public Guid EmployeeId { get; private set; }
    public string EmployeeName { get; private set; }
    public string DocumentNumber { get; private set; }
    public decimal Salary { get; private set; }
    public int Days { get; private set; }
    public decimal Earnings { get; private set; }
    public decimal Deductions { get; private set; }
    public decimal Net { get; private set; }

    // Aportes del empleador y provisiones.
    public decimal Ibc { get; private set; }
    public decimal EmployerHealth { get; private set; }
    public decimal EmployerPension { get; private set; }
    public decimal Arl { get; private set; }
    public decimal FamilyFund { get; private set; }
    public decimal Icbf { get; private set; }
    public decimal Sena { get; private set; }
    public decimal ProvisionPremium { get; private set; }
    public decimal ProvisionSeverance { get; private set; }
    public decimal ProvisionInterest { get; private set; }
    public decimal ProvisionVacation { get; private set; }

    /// <summary>Pago en caja, cuando se le pagó.</summary>
    public Guid? PaymentId { get; private set; }
    public DateTime? PaidUtc { get; private set; }

    public IReadOnlyCollection<PayrollConceptLine> Concepts => _concepts;

    /// <summary>
    /// Employer contributions and provisions are totals on their own and are not part of Net, which
    /// comes only from the concept lines.
    /// </summary>
    public decimal EmployerContributions => EmployerHealth + EmployerPension + Arl + FamilyFund + Icbf + Sena;
    public decimal Provisions =>
        ProvisionPremium + ProvisionSeverance + ProvisionInterest + ProvisionVacation;

    /// <summary>
    /// A line takes one payment: a second MarkPaid throws until ClearPayment removes the first.
    /// </summary>
    public void MarkPaid(Guid paymentId, DateTime utc)
    {
        if (PaymentId.HasValue)
            throw new DomainException("payroll.already_paid", $"El pago de {EmployeeName} ya está registrado.");
        PaymentId = paymentId;
        PaidUtc = utc;
    }

    /// <summary>
    /// Clears the payment without any check, so the line can be paid again.
    /// </summary>
    public void ClearPayment()
    {
        PaymentId = null;
        PaidUtc = null;
    }
}

/// <summary>
/// Stores a concept's values exactly as given, with no validation.
/// </summary>
public class PayrollConceptLine : Entity
{
    public PayrollConceptLine(Guid lineId, PayrollConcept concept, string detail,
        decimal quantity, decimal amount, Guid? sourceId = null)
    {
        SourceId = sourceId;
        LineId = lineId;
        Concept = concept;
        Detail = detail;
        Quantity = quantity;
        Amount = amount;
    }

    private PayrollConceptLine()
    {
        Detail = string.Empty;
    }

    public Guid LineId { get; private set; }
    public PayrollConcept Concept { get; private set; }
    public string Detail { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal Amount { get; private set; }

    /// <summary>La novedad o el periodo de vacaciones que lo originó.</summary>
    public Guid? SourceId { get; private set; }
}

/// <summary>Pago efectivo de la nómina a un empleado: queda en caja.</summary>
public class PayrollPayment : Entity
{
    /// <summary>
    /// Rejects zero or negative amounts, so a line with nothing left to pay cannot produce a
    /// payment. A blank reference becomes null and any other reference is trimmed.
    /// </summary>
    public PayrollPayment(string number, DateTime occurredUtc, Guid runId, Guid lineId,
        Guid employeeId, decimal amount, EmployeePayMethod method, string? reference,
        Guid? cashSessionId, Guid userId)
    {
        if (amount <= 0) throw new DomainException("payroll.payment_amount", "No hay valor por pagar.");
        Number = number;
        OccurredUtc = occurredUtc;
        RunId = runId;
        LineId = lineId;
        EmployeeId = employeeId;
        Amount = amount;
        Method = method;
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        CashSessionId = cashSessionId;
        UserId = userId;
    }

    private PayrollPayment() => Number = string.Empty;

    public string Number { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public Guid RunId { get; private set; }
    public Guid LineId { get; private set; }
    public Guid EmployeeId { get; private set; }
    public decimal Amount { get; private set; }
    public EmployeePayMethod Method { get; private set; }
    public string? Reference { get; private set; }
    public Guid? CashSessionId { get; private set; }
    public Guid UserId { get; private set; }
    public DateTime? VoidedUtc { get; private set; }

    /// <summary>
    /// A payment can be voided only once. The record stays and only gets VoidedUtc.
    /// </summary>
    public void Void(DateTime utc)
    {
        if (VoidedUtc.HasValue) throw new DomainException("payroll.payment_voided", "Este pago ya está anulado.");
        VoidedUtc = utc;
    }
}
