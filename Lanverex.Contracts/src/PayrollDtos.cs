/*
 * Sealed immutable records that carry payroll data: amounts for each year, payroll settings, and
 * recurring items with an amount per period and a running balance.
 */
namespace Lanverex.Contracts;

public sealed record PayrollYearDto(int Year, decimal MinimumWage, decimal TransportAllowance, decimal Uvt, bool Confirmed);

/// <summary>
/// The last three parameters are optional, so positional construction can leave them out;
/// ElectronicLicensed is then true.
/// </summary>
public sealed record PayrollSettingsDto(
    bool ExemptFromParafiscals, bool SaturdayIsWorkday,
    Guid? ArlId, Guid? FamilyFundId, int DefaultRiskClass,
    bool ElectronicEnabled, string ElectronicPrefix, long ElectronicNextNumber,
    string AdjustmentPrefix, long AdjustmentNextNumber,
    int ElectronicEnvironment, string TestSetId,
    string ProviderName = "", bool ElectronicLicensed = true,
    string? ArlActivityCode = null);

/// <summary>
/// LoanTotal is nullable while Balance is not, so an item without a loan total still has a balance.
/// </summary>
public sealed record RecurringItemDto(
    Guid Id, RecurringType Kind, string Description, decimal AmountPerPeriod,
    decimal? LoanTotal, decimal Balance, bool IsActive);
