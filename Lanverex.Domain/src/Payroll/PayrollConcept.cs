/*
 * Numbers each payroll concept so that plain integer comparisons can classify it. PayrollConcepts
 * then derives three things from a concept: whether it is a deduction, whether it is salary, and
 * its Spanish slip label. Numeric order differs from declaration order: the overtime values sit at
 * 16 and 18–23, and final-settlement values at 40–42. The classification therefore depends on the
 * assigned integers, not on where a member is written. Value 3 and the values 24–39 and 43–99 are
 * unassigned.
 */
namespace Lanverex.Domain.Payroll;

/// <summary>Payroll concepts: earnings (devengados) first, deductions (deducciones) from 100 on.</summary>
public enum PayrollConcept
{
    // ---- DEVENGADOS (earnings) ---------------------------------------------
    Basic = 0,
    /// <summary>
    /// Transport, EmployerFood, NonSalaryBonus, Premium, Severance, SeveranceInterest, Commission
    /// and OtherPayments are earnings, but IsSalary returns false for them.
    /// </summary>
    Transport = 1,
    EmployerFood = 2,

    /// <summary>
    /// Value 3 is skipped, and no member uses it.
    /// </summary>
    SalaryBonus = 4,
    NonSalaryBonus = 5,
    Premium = 6,
    Severance = 7,
    SeveranceInterest = 8,
    Commission = 9,
    OtherPayments = 10,

    // ---- Incapacidades, licencias y vacaciones -----------------------------
    SickLeave = 11,
    WorkAccident = 12,
    Maternity = 13,
    Paternity = 14,
    PaidLeave = 15,

    Vacation = 17,

    // ---- Liquidación final de contrato -------------------------------------
    VacationCompensated = 40,
    Indemnity = 41,
    ApprenticeSupport = 42,    // 50% or 75% of a SMMLV by phase

    // ---- Horas extra y recargos --------------------------------------------
    ExtraDay = 23,
    /// <summary>
    /// SundayExtraDay is 16, which falls numerically inside SickLeave..Vacation (11–17), so
    /// IsSalary has to exclude it by name. The other overtime and surcharge values (18–23) lie
    /// outside that range and are not salary under IsSalary.
    /// </summary>
    SundayExtraDay = 16,
    NightSurcharge = 18,
    ExtraNight = 19,
    SundayNightSurcharge = 20,
    SundayExtraNight = 21,
    SundaySurcharge = 22,

    // ---- DEDUCCIONES (deductions) -----------------------------------------
    Health = 100,
    Pension = 101,
    Solidarity = 102,
    Withholding = 103,
    Advance = 104,
    OtherDeduction = 105,
    Loan = 106,
    Garnishment = 107,
    VoluntaryPension = 108
}

public static class PayrollConcepts
{
    /// <summary>Deduction concepts are normalised to a negative amount before they
    /// reach the documento equivalente / DIAN payload.</summary>
    public static bool IsDeduction(PayrollConcept c) => c >= PayrollConcept.Health;

    /// <summary>Which line sits under "Concepto salarial" in a payroll slip — that one drives
    /// EPS/ARL/pension.</summary>
    public static bool IsSalary(PayrollConcept c) =>
        c is PayrollConcept.Basic or PayrollConcept.SalaryBonus
           or >= PayrollConcept.SickLeave and <= PayrollConcept.Vacation and not PayrollConcept.SundayExtraDay
           or PayrollConcept.VacationCompensated or PayrollConcept.Indemnity;

    /// <summary>
    /// Every deduction and most earnings have a Spanish label. EmployerFood, OtherPayments and any
    /// unnamed integer cast to the enum fall through to ToString, which gives the member name or
    /// the bare number.
    /// </summary>
    public static string Label(PayrollConcept c) => c switch
    {
        PayrollConcept.Basic => "Salario",
        PayrollConcept.Transport => "Auxilio de transporte",
        PayrollConcept.ExtraDay => "Hora extra diurna",
        PayrollConcept.ExtraNight => "Hora extra nocturna",
        PayrollConcept.NightSurcharge => "Recargo nocturno",
        PayrollConcept.SundaySurcharge => "Recargo dominical o festivo",
        PayrollConcept.SundayExtraDay => "Hora extra diurna dominical o festiva",
        PayrollConcept.SundayExtraNight => "Hora extra nocturna dominical o festiva",
        PayrollConcept.SundayNightSurcharge => "Recargo nocturno dominical o festivo",
        PayrollConcept.SickLeave => "Incapacidad por enfermedad",
        PayrollConcept.WorkAccident => "Incapacidad laboral",
        PayrollConcept.Maternity => "Licencia de maternidad",
        PayrollConcept.Paternity => "Licencia de paternidad",
        PayrollConcept.PaidLeave => "Licencia remunerada",
        PayrollConcept.Vacation => "Vacaciones disfrutadas",
        PayrollConcept.VacationCompensated => "Vacaciones compensadas en dinero",
        PayrollConcept.Commission => "Comisiones",
        PayrollConcept.SalaryBonus => "Bonificación salarial",
        PayrollConcept.NonSalaryBonus => "Bonificación no salarial",
        PayrollConcept.Premium => "Prima de servicios",
        PayrollConcept.Severance => "Cesantías",
        PayrollConcept.SeveranceInterest => "Intereses sobre cesantías",
        PayrollConcept.Indemnity => "Indemnización por despido",
        PayrollConcept.ApprenticeSupport => "Apoyo de sostenimiento",
        PayrollConcept.Health => "Salud",
        PayrollConcept.Pension => "Pensión",
        PayrollConcept.Solidarity => "Fondo de Solidaridad Pensional",
        PayrollConcept.Withholding => "Retención en la fuente",
        PayrollConcept.Advance => "Anticipo",
        PayrollConcept.OtherDeduction => "Otro descuento",
        PayrollConcept.Loan => "Préstamo",
        PayrollConcept.Garnishment => "Embargo",
        PayrollConcept.VoluntaryPension => "Pensión voluntaria o AFC",
        _ => c.ToString()
    };
}
