/*
 * Models one employee's payroll electronic document for a month and tracks its dispatch. The
 * constructor fixes the number and amounts and sets a Pending status that is due at once. A sender
 * takes an in-flight lease with TryStartSending, then reports the outcome through MarkSent,
 * MarkAccepted, MarkRejected or MarkUnreachable, and each of these releases the lease.
 * NextAttemptUtc records when the next attempt is due: the creation time at first, two minutes
 * after MarkSent, a backoff after MarkUnreachable, and null once the document is accepted or
 * rejected.
 */
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Domain.Payroll;

/// <summary>The payroll electronic document for ONE employee: it travels alone, numbered in its own range.</summary>
public class PayrollElectronicDocument : Entity
{
    private PayrollElectronicDocument() { Number = EmployeeName = Prefix = string.Empty; }

    public PayrollElectronicDocument(Guid employeeId, string employeeName, int year, int month, PayrollDocumentKind kind,
        PayrollAdjustmentType? adjustment, Guid? referenceId, string prefix, long consecutive,
        FiscalEnvironment environment, FiscalProvider provider, decimal earnings, decimal deductions, DateTime createdUtc)
    {
        // Only the Adjustment kind is checked here: it needs both an adjustment type and the id of
        // the document it corrects.
        if (kind == PayrollDocumentKind.Adjustment && (adjustment is null || referenceId is null))
            throw new DomainException("payroll_e.adjustment", "La nota de ajuste necesita el documento que corrige.");

        EmployeeId = employeeId; EmployeeName = employeeName; Year = year; Month = month;
        Kind = kind; Adjustment = adjustment; ReferenceId = referenceId;
        // Number joins prefix and consecutive with no separator, so prefix "NM" and consecutive 15
        // give "NM15".
        Prefix = prefix; Consecutive = consecutive; Number = $"{prefix}{consecutive}";
        Environment = environment; Provider = provider;
        Earnings = earnings; Deductions = deductions; CreatedUtc = createdUtc;
        Status = ElectronicStatus.Pending; NextAttemptUtc = createdUtc;
    }

    public Guid EmployeeId { get; private set; }
    public string EmployeeName { get; private set; }
    public int Year { get; private set; }
    public int Month { get; private set; }

    public PayrollDocumentKind Kind { get; private set; }
    public PayrollAdjustmentType? Adjustment { get; private set; }
    /// <summary>The payroll this one corrects (null on an Original).</summary>
    public Guid? ReferenceId { get; private set; }

    public string Prefix { get; private set; }
    public long Consecutive { get; private set; }
    public string Number { get; private set; }
    public FiscalEnvironment Environment { get; private set; }
    public FiscalProvider Provider { get; private set; }

    public decimal Earnings { get; private set; }
    public decimal Deductions { get; private set; }
    public decimal Net => Earnings - Deductions;

    public DateTime CreatedUtc { get; private set; }
    public ElectronicStatus Status { get; private set; }
    public string? Cune { get; private set; }
    /// <summary>The DIAN's decoding text (verificationUrl/qrCode), printed on the employee's colilla.</summary>
    public string? QrData { get; private set; }
    public string? ProviderReference { get; private set; }
    public int Attempts { get; private set; }
    public DateTime? LastAttemptUtc { get; private set; }
    public DateTime? NextAttemptUtc { get; private set; }
    public DateTime? AcceptedUtc { get; private set; }
    public string? LastError { get; private set; }
    /// <summary>Set when a nota de ajuste replaces this document.</summary>
    public Guid? SupersededById { get; private set; }
    /// <summary>In-flight lease.</summary>
    public DateTime? SendingUntilUtc { get; private set; }

    /// <summary>
    /// A lease that is still in the future blocks a second sender, while an expired lease, or one
    /// equal to nowUtc, can be taken over. For example, with a lease taken at 10:00 for 5 minutes,
    /// a call at 10:03 returns false and a call at 10:05 succeeds.
    /// </summary>
    public bool TryStartSending(DateTime nowUtc, TimeSpan lease)
    {
        if (SendingUntilUtc is { } until && until > nowUtc) return false;
        SendingUntilUtc = nowUtc + lease;
        return true;
    }

    public void MarkSent(string? reference, DateTime nowUtc)
    {
        SendingUntilUtc = null;
        Attempts++; LastAttemptUtc = nowUtc; ProviderReference = reference ?? ProviderReference;
        Status = ElectronicStatus.Sent; LastError = null; NextAttemptUtc = nowUtc.AddMinutes(2);
    }

    public void MarkAccepted(string? cune, string? qrData, string? reference, DateTime nowUtc)
    {
        // An acceptance reported without a prior MarkSent counts as its own attempt; after
        // MarkSent, that attempt was already counted.
        if (Status != ElectronicStatus.Sent) { Attempts++; LastAttemptUtc = nowUtc; }
        SendingUntilUtc = null;
        Status = ElectronicStatus.Accepted;
        // A blank CUNE or QR text keeps the value already stored, so a later report that lacks
        // them does not erase them.
        Cune = string.IsNullOrWhiteSpace(cune) ? Cune : cune.Trim();
        QrData = string.IsNullOrWhiteSpace(qrData) ? QrData : qrData.Trim();
        ProviderReference = reference ?? ProviderReference;
        AcceptedUtc = nowUtc; LastError = null; NextAttemptUtc = null;
    }

    public void MarkRejected(string errors, DateTime nowUtc)
    {
        SendingUntilUtc = null;
        Attempts++; LastAttemptUtc = nowUtc;
        Status = ElectronicStatus.Rejected;
        // The error text is cut to 2,000 characters. A null NextAttemptUtc leaves a rejected
        // document with no scheduled attempt until Retry sets one.
        LastError = errors.Length > 2000 ? errors[..2000] : errors;
        NextAttemptUtc = null;
    }

    public void MarkUnreachable(string error, DateTime nowUtc)
    {
        SendingUntilUtc = null;
        Attempts++; LastAttemptUtc = nowUtc;
        Status = ElectronicStatus.Pending;
        LastError = error.Length > 2000 ? error[..2000] : error;
        // The wait in minutes is 2 raised to Attempts (after this increment), capped at 60.
        // Attempt 1 waits 2, attempt 3 waits 8, and attempt 6 would be 64 but waits 60. Earlier
        // MarkSent calls also raise Attempts, so they lengthen the wait.
        NextAttemptUtc = nowUtc.AddMinutes(Math.Min(60, Math.Pow(2, Math.Min(Attempts, 6))));
    }

    /// <summary>Refit a dispatchable. An accepted one can't be edited — the DIAN journalled it already; it is
    /// corrected with a nota de ajuste, never by recomputing and resending.</summary>
    public void Retry(decimal earnings, decimal deductions, DateTime nowUtc)
    {
        if (Status == ElectronicStatus.Accepted)
            throw new DomainException("payroll_e.accepted", "La DIAN ya aceptó este documento: corríjalo con una nota de ajuste.");
        // The amounts are replaced and the document is due at once, while Attempts and LastError
        // stay as they were.
        Earnings = earnings; Deductions = deductions;
        Status = ElectronicStatus.Pending; NextAttemptUtc = nowUtc;
    }

    /// <summary>
    /// This only records the link; Status is left unchanged.
    /// </summary>
    public void SupersededBy(Guid adjustmentId) => SupersededById = adjustmentId;
}
