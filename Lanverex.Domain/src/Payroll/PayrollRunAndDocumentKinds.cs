namespace Lanverex.Domain.Payroll;

/// <summary>Kind of a payroll run in a period.</summary>
public enum PayrollRunKind
{
    /// <summary>
    /// Numbers start at 1, so an unset field (0) matches no run kind.
    /// </summary>
    Regular = 1,
    Premium = 2,
    SeveranceInterest = 3,
    Severance = 4,
    Termination = 5,
}

public enum PayrollRunStatus
{
    Approved = 1,
    Voided = 2,
}

/// <summary>Kinds of "nómina electrónica" documents (DIAN).</summary>
public enum PayrollDocumentKind
{
    /// <summary>
    /// Codes start at 102, so the default 0 is neither kind.
    /// </summary>
    Individual = 102,
    Adjustment = 103,
}
