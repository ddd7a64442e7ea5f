using System.Globalization;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Payroll;

/// <summary>What an employee has been earning over a period.</summary>
/// <param name="Days">Days of the period worked at the current salary.</param>
/// <param name="BenefitBase">Sum of salary plus variable pay over the period.</param>
/// <param name="VariablePay">Part of the base that is variable (commissions, bonuses, overtime).</param>
/// <param name="UnpaidDays">Days that did not count (unpaid leave, suspensions).</param>
public sealed record BenefitHistory(int Days, decimal BenefitBase, decimal VariablePay, int UnpaidDays)
{
    public static readonly BenefitHistory Empty = new(0, 0, 0, 0);
}

/// <summary>
/// Colombian social benefits: the service premium, the severance (cesantías) and its interest
/// (intereses), vacations and compensation.
/// </summary>
public static class BenefitsCalculator
{
    /// <summary>
    /// Formats amounts for the detail text with Colombian grouping, e.g. "$1.300.000".
    /// </summary>
    static string M(decimal v) => "$" + PayrollLaw.Peso(v).ToString("N0", Co);

    /// <summary>Apprentices and interns of the SENA do not earn benefits (Law 789 de 2002 art. 32).</summary>
    public static bool HasBenefits(Employee e) => !e.IntegralSalary
        && e.Contract is not (ContractType.Apprenticeship or ContractType.Internship);

    /// <summary>What counts as monthly salary for benefit purposes: salary, transport when he earns it,
    /// and — when he earns variable pay — its average over the base period.</summary>
    public static (decimal Base, string Text) MonthlyBase(Employee e, decimal minimumWage, decimal transportAllowance, BenefitHistory history)
    {
        // Transport is added only when PayrollCalculator.GetsTransport allows it for this salary.
        var fixedPart = e.Salary + (PayrollCalculator.GetsTransport(e, minimumWage) ? transportAllowance : 0);
        if (history.VariablePay <= 0 || history.Days <= 0)
            return (fixedPart, $"base {M(fixedPart)}");
        // The average replaces the fixed part entirely, so BenefitBase must already include
        // salary. Example: 7,200,000 over 180 days gives 1,200,000 a month.
        var variable = history.BenefitBase / history.Days * 30;
        return (variable, $"base promedio {M(variable)}");
    }

    public static (int Days, string Text) WorkedDays(Employee e, DateOnly from, DateOnly to, int unpaidDays)
    {
        // The period is clamped to the hire date and to any earlier termination date.
        var start = e.HireDate > from ? e.HireDate : from;
        var end = e.TerminationDate is { } t && t < to ? t : to;
        // Days use the 360-day count, minus unpaid days, and never go below zero.
        var days = Math.Max(0, PayrollLaw.Days360(start, end) - unpaidDays);
        var text = $"del {start:dd/MM/yyyy} al {end:dd/MM/yyyy}"
                 + (start > from ? " (desde el ingreso)" : "") + (end < to ? " (hasta el retiro)" : "")
                 + (unpaidDays > 0 ? $", menos {unpaidDays} días sin remunerar" : "");
        return (days, text);
    }

    static int Days(Employee e, DateOnly from, DateOnly to, int unpaidDays) => WorkedDays(e, from, to, unpaidDays).Days;

    /// <summary>Prima de servicios (art. 306 CST): 30 días de salario por año, pagada en dos partes.</summary>
    public static ConceptAmount? Premium(Employee e, DateOnly semesterStart, DateOnly cutoff, decimal minimumWage, decimal transport, BenefitHistory history)
    {
        if (!HasBenefits(e)) return null;
        var (days, text) = WorkedDays(e, semesterStart, cutoff, history.UnpaidDays);
        if (days <= 0) return null;
        var (b, detail) = MonthlyBase(e, minimumWage, transport, history);
        // Example: a 1,300,000 base for 180 days gives 1,300,000 × 180 / 360 = 650,000.
        var value = PayrollLaw.Peso(b * days / 360);
        return new ConceptAmount(PayrollConcept.Premium, $"{days} días {text}, {detail}", days, value);
    }

    /// <summary>Cesantías: 30 días de salario por año de servicio (un mes por cada año).</summary>
    public static ConceptAmount? Severance(Employee e, DateOnly yearStart, DateOnly cutoff, decimal minimumWage, decimal transport, BenefitHistory history)
    {
        if (!HasBenefits(e)) return null;
        var (days, text) = WorkedDays(e, yearStart, cutoff, history.UnpaidDays);
        if (days <= 0) return null;
        var (b, detail) = MonthlyBase(e, minimumWage, transport, history);
        var value = PayrollLaw.Peso(b * days / 360);
        return new ConceptAmount(PayrollConcept.Severance, $"{days} días {text}, {detail}", days, value);
    }

    /// <summary>Intereses sobre cesantías: 12 % anual sobre el valor de las cesantías, proporcional
    /// a los días.</summary>
    public static ConceptAmount? SeveranceInterest(ConceptAmount? severance)
    {
        if (severance is null || severance.Amount <= 0) return null;
        // Severance × days × 0.12 / 360. Example: 650,000 for 180 days gives 39,000.
        var value = PayrollLaw.Peso(severance.Amount * severance.Quantity * PayrollLaw.SeveranceInterestYearly / 360);
        return new ConceptAmount(PayrollConcept.SeveranceInterest, $"12 % anual sobre {M(severance.Amount)} por {severance.Quantity:0} días", severance.Quantity, value);
    }

    /// <summary>Days of vacation accrued: 15 per year (art. 186 CST).</summary>
    public static decimal VacationEarned(Employee e, DateOnly asOf, int unpaidDays)
    {
        // Unlike HasBenefits, integral-salary employees still accrue vacation here.
        if (e.Contract is ContractType.Apprenticeship or ContractType.Internship) return 0;
        var days = Days(e, e.HireDate, asOf, unpaidDays);
        // 15 days per 360 worked, so 180 days give 7.5.
        return Math.Round(days * 15m / 360, 2);
    }

    /// <summary>Indemnización por despido sin justa causa (art. 64 CST).</summary>
    public static ConceptAmount? Indemnity(Employee e, DateOnly lastDay, decimal minimumWage)
    {
        if (e.Contract is ContractType.Apprenticeship or ContractType.Internship) return null;
        // The daily rate uses base salary only, with no transport or variable pay.
        var daily = e.Salary / 30;
        decimal days;
        string text;
        switch (e.Contract)
        {
            case ContractType.FixedTerm when e.ContractEnd is { } end:
                // Contrato a término fijo: los días que faltaban del contrato.
                days = end > lastDay ? PayrollLaw.Days360(lastDay.AddDays(1), end) : 0;
                text = $"{days:0} días que faltaban del contrato";
                break;
            case ContractType.WorkOrLabor:
                days = 15;
                text = "15 días (mínimo de la obra o labor; ajústelo si faltaba más)";
                break;
            default:
                // Years are on a 360-day basis. Below 10 minimum wages, 2.5 years give 30 + 1.5 ×
                // 20 = 60 days. Under a year still gets the full first amount.
                var years = (decimal)PayrollLaw.Days360(e.HireDate, lastDay) / 360;
                (decimal first, decimal each) = e.Salary >= minimumWage * 10 ? (20, 15) : (30, 20);
                days = first + Math.Max(0m, years - 1) * each;
                text = $"{years.ToString("0.##", Co)} años: {first:0} días el primero y {each:0} por cada año siguiente";
                break;
        }
        // No concept when nothing is owed, e.g. a fixed term already past its end.
        if (days <= 0) return null;
        days = Math.Round(days, 2);
        return new ConceptAmount(PayrollConcept.Indemnity, $"{text} × {M(daily)}", days, PayrollLaw.Peso(daily * days));
    }

    /// <summary>The start of the half-year containing <paramref name="d"/>: 1 January or 1 July.</summary>
    public static DateOnly SemesterStart(DateOnly d) => new(d.Year, d.Month <= 6 ? 1 : 7, 1);

    /// <summary>
    /// Any semester other than 1 is treated as the second; RequireSemester validates beforehand.
    /// </summary>
    public static DateOnly SemesterEnd(int year, int semester) => semester == 1
        ? new DateOnly(year, 6, 30)
        : new DateOnly(year, 12, 31);

    public static void RequireSemester(int semester)
    {
        if (semester is not (1 or 2))
            throw new DomainException("payroll.semester", "Indique el semestre (1 o 2).");
    }

    static readonly CultureInfo Co = CultureInfo.GetCultureInfo("es-CO");
}
