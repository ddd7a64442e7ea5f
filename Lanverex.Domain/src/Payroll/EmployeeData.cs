namespace Lanverex.Domain.Payroll;

/// <summary>
/// Payload immutable para registrar un empleado.
/// </summary>
public sealed record EmployeeData(
    int DocumentType,
    string DocumentNumber,
    string FirstName,
    string LastName,
    string Position,
    DateOnly HireDate,
    ContractType Contract,
    DateOnly? ContractEnd,
    PayFrequency Frequency,
    decimal Salary,
    bool IntegralSalary,
    string? Email,
    string? Phone,
    string? Address,
    string? TownCode,
    Guid? EpsId,
    Guid? PensionFundId,
    Guid? SeveranceFundId,
    int RiskClass,
    bool HighRiskPension,
    bool Pensioner,
    EmployeePayMethod PayMethod,
    string? Bank,
    BankAccountType? AccountType,
    string? AccountNumber,
    bool HasDependents,
    decimal PrepaidHealth,
    decimal HousingInterest,
    decimal VoluntaryContribution,
    Guid? UserId,
    Guid? StoreId);
