/*
 * Turns payroll enum values into Spanish display labels, sorts novelty kinds into hours, absence
 * or money by their numeric value, and formats a novelty's quantity to match its kind. Quantity
 * uses the range checks to choose between hours, a date span with days, or an amount in money. The
 * class also builds MudBlazor dialog options, converts between DateOnly? and DateTime? in both
 * directions, and holds the grouped novelty catalog. It keeps no mutable state.
 */
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using MudBlazor;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>Ayudas compartidas por las pantallas de nómina.</summary>
public static class PayrollUi
{
    /// <summary>
    /// Month names follow CountryFormat.Culture.
    /// </summary>
    private static System.Globalization.CultureInfo Culture => CountryFormat.Culture;

    /// <summary>
    /// GetMonthName throws for values outside 1 to 13. The name is title-cased because some
    /// cultures return month names in lower case.
    /// </summary>
    public static string Month(int month) =>
        Culture.TextInfo.ToTitleCase(Culture.DateTimeFormat.GetMonthName(month));

    /// <summary>
    /// The discard arm catches any value not listed, including undefined integers cast to the enum,
    /// so "Practicante" is the fallback label.
    /// </summary>
    public static string Contract(EmployeeContract c) => c switch
    {
        EmployeeContract.Indefinite => "Término indefinido",
        EmployeeContract.FixedTerm => "Término fijo",
        EmployeeContract.WorkOrLabor => "Obra o labor",
        EmployeeContract.Apprenticeship => "Aprendiz SENA",
        _ => "Practicante",
    };

    /// <summary>
    /// Any value not listed, including an undefined one, is shown as "Caja de compensación".
    /// </summary>
    public static string Entity(SocialEntityKind k) => k switch
    {
        SocialEntityKind.Eps => "EPS",
        SocialEntityKind.Pension => "Fondo de pensión",
        SocialEntityKind.Severance => "Fondo de cesantías",
        SocialEntityKind.Arl => "ARL",
        _ => "Caja de compensación",
    };

    /// <summary>
    /// Any other value is labelled as a fixed non-salary allowance.
    /// </summary>
    public static string Recurring(RecurringType t) => t switch
    {
        RecurringType.Loan => "Préstamo o libranza",
        RecurringType.Garnishment => "Embargo",
        RecurringType.OtherDeduction => "Otro descuento fijo",
        RecurringType.SalaryBonus => "Bonificación salarial fija",
        _ => "Auxilio no salarial fijo",
    };

    /// <summary>
    /// A new NoveltyType member with no arm of its own is labelled "Otro descuento".
    /// </summary>
    public static string Novelty(NoveltyType t) => t switch
    {
        NoveltyType.ExtraDay => "Horas extra diurnas",
        NoveltyType.ExtraNight => "Horas extra nocturnas",
        NoveltyType.NightSurcharge => "Recargo nocturno",
        NoveltyType.SundaySurcharge => "Recargo dominical o festivo",
        NoveltyType.SundayExtraDay => "Extra diurna dominical o festiva",
        NoveltyType.SundayExtraNight => "Extra nocturna dominical o festiva",
        NoveltyType.SundayNightSurcharge => "Recargo nocturno dominical o festivo",
        NoveltyType.SickLeave => "Incapacidad por enfermedad",
        NoveltyType.WorkAccident => "Incapacidad por accidente de trabajo",
        NoveltyType.Maternity => "Licencia de maternidad",
        NoveltyType.Paternity => "Licencia de paternidad",
        NoveltyType.PaidLeave => "Licencia remunerada (luto, calamidad…)",
        NoveltyType.UnpaidLeave => "Licencia no remunerada",
        NoveltyType.Suspension => "Suspensión",
        NoveltyType.Vacation => "Vacaciones",
        NoveltyType.VacationCompensated => "Vacaciones pagadas en dinero",
        NoveltyType.Commission => "Comisión",
        NoveltyType.SalaryBonus => "Bonificación salarial",
        NoveltyType.NonSalaryBonus => "Bonificación no salarial",
        NoveltyType.Advance => "Anticipo",
        _ => "Otro descuento",
    };

    /// <summary>
    /// These checks go by the enum's underlying numbers, not by its names, so renumbering
    /// NoveltyType changes how kinds are classified. Negative values also count as hours.
    /// </summary>
    public static bool IsHours(NoveltyType t) => (int)t < 20;
    /// <summary>
    /// A kind with value 25 counts as an absence, while one with value 35 fits none of the three
    /// checks.
    /// </summary>
    public static bool IsAbsence(NoveltyType t) => (int)t >= 20 && (int)t < 30;
    public static bool IsMoney(NoveltyType t) => (int)t >= 40;

    /// <summary>
    /// Any kind that is neither hours nor absence falls through to the last branch. It shows as
    /// days only for VacationCompensated, and otherwise as money from Amount rather than Quantity.
    /// </summary>
    public static string Quantity(NoveltyDto n)
    {
        // Format "0.##" drops trailing zeros, so 2.50 is shown as "2.5 h".
        if (IsHours(n.Kind)) return $"{n.Quantity:0.##} h";
        // Format "0" rounds the day count, so 3.6 is shown as 4 days.
        if (IsAbsence(n.Kind)) return $"{n.From:dd/MM} al {n.To:dd/MM} ({n.Quantity:0} días)";
        // Every other kind, including values 30 to 39, reaches this branch.
        return n.Kind == NoveltyType.VacationCompensated
            ? $"{n.Quantity:0.##} días"
            : PosState.Money(n.Amount);
    }

    /// <summary>
    /// FullWidth makes the dialog take up the whole chosen MaxWidth.
    /// </summary>
    public static DialogOptions Options(MaxWidth width = MaxWidth.Small) =>
        new() { MaxWidth = width, FullWidth = true };

    /// <summary>
    /// Converts to midnight of that day, and null stays null.
    /// </summary>
    public static DateTime? ToDate(DateOnly? d) => d?.ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// The time of day is dropped, and null stays null.
    /// </summary>
    public static DateOnly? FromDate(DateTime? d) => d is null ? null : DateOnly.FromDateTime(d.Value);

    /// <summary>Catálogo de novedades, agrupado.</summary>
    public static readonly (string Group, NoveltyType[] Kinds)[] NoveltyGroups =
    [
        ("Horas extra y recargos", new[] { NoveltyType.ExtraDay, NoveltyType.ExtraNight,
            NoveltyType.NightSurcharge, NoveltyType.SundaySurcharge, NoveltyType.SundayExtraDay,
            NoveltyType.SundayExtraNight, NoveltyType.SundayNightSurcharge }),
        ("Ausencias", new[] { NoveltyType.SickLeave, NoveltyType.WorkAccident,
            NoveltyType.Vacation, NoveltyType.PaidLeave, NoveltyType.UnpaidLeave,
            NoveltyType.Maternity, NoveltyType.Paternity, NoveltyType.Suspension }),
        ("Pagos y descuentos", new[] { NoveltyType.Commission, NoveltyType.SalaryBonus,
            NoveltyType.NonSalaryBonus, NoveltyType.VacationCompensated, NoveltyType.Advance,
            NoveltyType.OtherDeduction }),
    ];
}
