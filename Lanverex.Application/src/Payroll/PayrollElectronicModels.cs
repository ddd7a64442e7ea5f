namespace Lanverex.Application.Payroll;

/// <summary>Datos del empleador.</summary>
public sealed record PayrollEmployerData(
    string Name, string Nit, string CheckDigit,
    string Address, string DepartmentCode, string TownCode, string CountryCode);

/// <summary>Datos del trabajador.</summary>
public sealed record PayrollWorkerData(
    int DocumentType,
    string DocumentNumber,
    string FirstName,
    string LastName,
    string WorkerType,
    string WorkerSubtype,
    bool HighRiskPension,
    bool IntegralSalary,
    int ContractType,
    decimal Salary,
    string Address,
    string DepartmentCode,
    string TownCode,
    string Email,
    string Bank,
    string AccountType,
    string AccountNumber);
