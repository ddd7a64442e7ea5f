/*
 * Declares the payroll enums: pay periodicity, run type and state, document type, adjustment kind,
 * recurring item type and social security entity kind.
 */
namespace Lanverex.Contracts;

public enum PayPeriodicity
{
    Monthly = 1,
    Biweekly = 2,
}

public enum PayrollRunType
{
    Regular = 1,
    Premium = 2,
    SeveranceInterest = 3,
    Severance = 4,
    Termination = 5,
}

public enum PayrollRunState
{
    Approved = 1,
    Voided = 2,
}

/// <summary>
/// These values start at 102, not 1, so 0 converts to no member.
/// </summary>
public enum PayrollDocType
{
    Individual = 102,
    Adjustment = 103,
}

public enum PayrollAdjustment
{
    Replace = 1,
    Delete = 2,
}

public enum RecurringType
{
    Loan = 1,
    Garnishment = 2,
    OtherDeduction = 3,
    SalaryBonus = 4,
    NonSalaryBonus = 5,
}

public enum SocialEntityKind
{
    Eps = 1,
    Pension = 2,
    Severance = 3,
    Arl = 4,
    FamilyFund = 5,
}
