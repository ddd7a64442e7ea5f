namespace Lanverex.Domain.Payroll;

/// <summary>
/// Payroll concepts (DIAN numbering).
/// Base: 1 básico, 2 transporte, 30-36 incapacidades/licencias/vacaciones,
/// 11-17 horas extra y recargos, 40-42 comisiones y bonificaciones,
/// 50-54 prestaciones sociales, aportes 100-108.
/// </summary>
public enum PayrollConcept
{
    /// <summary>
    /// Values follow the DIAN concept codes in the summary, with gaps between groups; renumbering
    /// changes what every stored code means.
    /// </summary>
    Basic = 1,
    Transport = 2,
    ExtraDay = 11,
    ExtraNight = 12,
    NightSurcharge = 13,
    SundaySurcharge = 14,
    SundayExtraDay = 15,
    SundayExtraNight = 16,
    SundayNightSurcharge = 17,
    SickLeave = 30,
    WorkAccident = 31,
    Maternity = 32,
    Paternity = 33,
    PaidLeave = 34,
    Vacation = 35,
    VacationCompensated = 36,
    Commission = 40,
    SalaryBonus = 41,
    NonSalaryBonus = 42,
    Premium = 50,
    Severance = 51,
    SeveranceInterest = 52,
    Indemnity = 53,
    ApprenticeSupport = 54,
    Health = 100,
    Pension = 101,
    Solidarity = 102,
    Withholding = 103,
    Advance = 104,
    OtherDeduction = 105,
    Loan = 106,
    Garnishment = 107,
    VoluntaryPension = 108,
}
