namespace Lanverex.Contracts;

// ─────────────────────────────────────────────────────────────────────────
//  CREATE / UPDATE
//
//  The payroll file is everything day one needs: identity, hire, salary
//  periodicity, the EPS / pension / severance / ARL assignment and the
//  PayMethod (Model A cash / Model B direct deposit).
// ─────────────────────────────────────────────────────────────────────────
public sealed record SaveEmployeeRequest(
    CustomerDocType DocType, string DocumentNumber,
    string FirstName, string LastName, string? Position,
    DateOnly HireDate, EmployeeContract Contract, DateOnly? ContractEnd,
    PayPeriodicity Frequency, decimal Salary, bool IntegralSalary,
    string? Email, string? Phone, string? Address,
    string? TownCode, Guid? EpsId, Guid? PensionFundId, Guid? SeveranceFundId,
    int RiskClass, bool HighRiskPension, bool Pensioner,
    EmployeePayMethod PayMethod, string? Bank, BankAccountKind? AccountType,
    string? AccountNumber,
    bool HasDependents, decimal PrepaidHealth, decimal HousingInterest,
    decimal VoluntaryContribution,
    Guid? UserId,
    IReadOnlyList<RecurringItemRequest> Recurring,
    // Habeas Data: explicit consent to the treatment of the employee's
    // personal data. Default false so callers that do not set it give no
    // consent.
    bool DataConsent = false);
