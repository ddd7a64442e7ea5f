namespace Lanverex.Domain.Payroll;

/// <summary>Type of bank account.</summary>
public enum BankAccountType
{
    Savings = 1,
    Checking = 2,
}

/// <summary>Type of employment contract.</summary>
public enum ContractType
{
    Indefinite = 1,
    FixedTerm = 2,
    WorkOrLabor = 3,
    Apprenticeship = 4,
    Internship = 5,
}

/// <summary>How an employee is paid.</summary>
public enum EmployeePayMethod
{
    Cash = 1,
    Transfer = 2,
}

/// <summary>Kind of payroll novelty.</summary>
public enum NoveltyKind
{
    /// <summary>
    /// Numbered in bands by name: overtime and surcharges 1–7, leave and absences 20–27 and 30, pay
    /// items 40–42, deductions 50–51.
    /// </summary>
    ExtraDay = 1,
    ExtraNight = 2,
    NightSurcharge = 3,
    SundaySurcharge = 4,
    SundayExtraDay = 5,
    SundayExtraNight = 6,
    SundayNightSurcharge = 7,
    SickLeave = 20,
    WorkAccident = 21,
    Maternity = 22,
    Paternity = 23,
    PaidLeave = 24,
    UnpaidLeave = 25,
    Suspension = 26,
    Vacation = 27,
    VacationCompensated = 30,
    // Prácticas (casilla de la PILA): ni horas, ni ausencia, ni dinero.
    EtaSupportedPractice = 31,
    UniversityPractice = 32,
    Commission = 40,
    SalaryBonus = 41,
    NonSalaryBonus = 42,
    Advance = 50,
    OtherDeduction = 51,
}

/// <summary>Pay frequency.</summary>
public enum PayFrequency
{
    Monthly = 1,
    Biweekly = 2,
}

/// <summary>Type of payroll adjustment.</summary>
public enum PayrollAdjustmentType
{
    /// <summary>
    /// Starts at 1, so 0 is not a member.
    /// </summary>
    Replace = 1,
    Delete = 2,
}
