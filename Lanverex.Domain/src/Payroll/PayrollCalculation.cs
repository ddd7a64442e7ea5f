namespace Lanverex.Domain.Payroll;

/// Todo lo que gobierna el cálculo: los valores del año que se liquida y
/// lo que la empresa tiene configurado.
public sealed record PayrollRules(
    decimal MinimumWage,
    decimal TransportAllowance,
    decimal Uvt,
    bool ExemptFromParafiscals,
    // ¿El sábado es día laboral al repartir el salario en días?
    bool SaturdayIsWorkday)
{
    /// <summary>
    /// This gathers the year's legal values and the company's settings into one record for the
    /// calculation.
    /// </summary>
    public static PayrollRules From(PayrollYear year, PayrollSettings settings) => new(
        year.MinimumWage,
        year.TransportAllowance,
        year.Uvt,
        settings.ExemptFromParafiscals,
        settings.SaturdayIsWorkday);
}

/// Lo que ya se liquidó en el mismo mes *antes* del período que se calcula:
/// ingresos laborales, IBC, aportes obligatorios, fondo de solidaridad y
/// retención.
public sealed record PriorInMonth(
    decimal LaborIncome,
    decimal Ibc,
    decimal Mandatory,
    decimal Solidarity,
    decimal Withholding)
{
    /// <summary>
    /// All zeros. It is used for a period that opens the month, such as a monthly period or a first
    /// fortnight.
    /// </summary>
    public static readonly PriorInMonth None = new(0m, 0m, 0m, 0m, 0m);
}
