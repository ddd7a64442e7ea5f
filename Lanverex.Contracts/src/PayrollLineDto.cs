/*
 * Carries one employee's payroll line as an immutable positional record with value equality: pay
 * figures, itemized concepts, novelty count and optional payment details.
 */
using Lanverex.Contracts;

namespace Lanverex.Contracts;

/// <summary>
/// Email and Phone default to null, so callers may omit them, while LineId, PaymentId,
/// PaymentNumber and PaidUtc are nullable and must still be passed explicitly.
/// </summary>
public sealed record PayrollLineDto(
    Guid? LineId,
    Guid EmployeeId,
    string Employee,
    string Document,
    string? Position,
    decimal Salary,
    int Days,
    decimal Earnings,
    decimal Deductions,
    decimal Net,
    decimal Ibc,
    decimal EmployerContributions,
    decimal Provisions,
    IReadOnlyList<PayrollConceptDto> Concepts,
    int Novelties,
    EmployeePayMethod PayMethod,
    Guid? PaymentId,
    string? PaymentNumber,
    DateTime? PaidUtc,
    string? Email = null,
    string? Phone = null);
