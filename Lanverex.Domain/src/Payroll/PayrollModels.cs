using Lanverex.Domain.Payroll;

namespace Lanverex.Domain.Payroll;

/// <summary>Social-security / parafiscal contribution kinds (aportes).</summary>
public enum SocialSecurityKind
{
    Eps = 1,
    Pension = 2,
    /// <summary>
    /// Severance is 3 here but 51 in PayrollConcept, so map between the two by name, never by cast.
    /// </summary>
    Severance = 3,
    Arl = 4,
    FamilyFund = 5,
}

/// <summary>Reason an employment contract ends.</summary>
public enum TerminationCause
{
    Resignation = 1,
    JustCause = 2,
    WithoutJustCause = 3,
    ContractEnded = 4,
    MutualAgreement = 5,
}

/// <summary>Recurring deduction/income kinds (liquidación masiva).</summary>
public enum RecurringKind
{
    Loan = 1,
    Garnishment = 2,
    OtherDeduction = 3,
    SalaryBonus = 4,
    NonSalaryBonus = 5,
}
