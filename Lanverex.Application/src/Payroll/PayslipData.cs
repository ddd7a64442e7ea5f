/*
 * Immutable record grouping one payslip's header strings, amounts and concept rows.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

/// <summary>
/// Totals are stored as passed, not computed from Concepts, which record equality compares by
/// reference.
/// </summary>
public sealed record PayslipData(string Business, string TaxId, string Address,
    string Title, string Number, string Period, string Employee, string Document,
    string Position, decimal Salary, int Days, string PayMethod, string PaidText,
    IReadOnlyList<PayrollConceptDto> Concepts, decimal Earnings, decimal Deductions,
    decimal Net, string Footer);
