/*
 * Holds payroll projection, retention balance, buy scale analysis and controlled serial shapes.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Twenty positional members with long runs of decimals. Reordering them still compiles and
/// silently swaps amounts.
/// </summary>
public sealed record PayrollProjectionLine(Guid EmployeeId, string Document, string FullName,
    bool IsVariable, int PayableDays, bool Vacation, decimal Base, decimal Bonus, decimal Overtime,
    decimal Health, decimal Pension, decimal PensionSolidarity, decimal Severance, decimal SeverancePensionFund, decimal Parafiscals, bool Exonerated,
    decimal Interest, decimal Vacations, decimal ArlCompany, bool AutoExtraordinary);

/// <summary>
/// Totals and cost flags for the From–To period, alongside one line per employee.
/// </summary>
public sealed record PayrollProjection(DateOnly From, DateOnly To,
    decimal Subtotal, decimal Deductions, decimal Employer, decimal Net,
    int CostViolations, bool AuthorizationExpired,
    IReadOnlyList<PayrollProjectionLine> Lines);

/// <summary>
/// Pairs a retention type with its current balance.
/// </summary>
public sealed record RetentionBalanceDto(RetentionType Type, decimal Balance);

public sealed record BuyScaleAnalysisDto(string? CurrentValue, string? NewValue, bool AlreadyConfigured);

/// <summary>
/// Pairs a serial's id with its number.
/// </summary>
public sealed record ControlledSerialInput(Guid SerialId, string SerialNumber);
