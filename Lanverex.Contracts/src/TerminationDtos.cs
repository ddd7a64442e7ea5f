/*
 * Immutable records for payroll void and payment requests, payroll payment results, vacation
 * balances and termination requests.
 */
namespace Lanverex.Contracts;

public sealed record VoidPayrollRequest(string Reason);
/// <summary>
/// Every member is nullable, so a request may omit lines, method, register or reference.
/// </summary>
public sealed record PayPayrollRequest(IReadOnlyList<Guid>? LineIds, EmployeePayMethod? Method, Guid? RegisterId, string? Reference);
public sealed record PayrollPaymentDto(Guid Id, string Number, DateTime OccurredUtc,
    Guid EmployeeId, string Employee, decimal Amount, EmployeePayMethod Method, string? Reference, bool Voided);

public sealed record VacationBalanceDto(Guid EmployeeId, string Employee, DateOnly HireDate,
    decimal Earned, decimal Taken, decimal Pending, decimal Value);

/// <summary>
/// LastDay and Cause are required; IndemnityOverride and Notes may be null.
/// </summary>
public sealed record TerminationRequest(DateOnly LastDay, TerminationReason Cause, decimal? IndemnityOverride, string? Notes);
