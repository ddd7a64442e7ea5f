/*
 * Result of a payroll run with totals and lines; Voided defaults to false.
 */
namespace Lanverex.Contracts;

public sealed record PayrollRunResult(bool IsPreparation, Guid? DocumentId, string? DocumentNumber, decimal Subtotal, decimal Deductions, decimal Employer, decimal Net, IReadOnlyList<PayrollProjectionLine> Lines, bool Voided = false);
