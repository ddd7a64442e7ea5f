using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Payroll;

namespace Lanverex.Application.Payroll;

/// <summary>Un concepto de la nómina (devengado o deducido).
/// Quantity es días o unidades (0 si no aplica); Amount es el valor total; Percentage
/// el porcentaje que aplicó, si lo hay. From/To el intervalo del
/// concepto, cuando aplica.</summary>
public sealed record PayrollItemData(
    PayrollConcept Concept,
    decimal Quantity,
    decimal Amount,
    decimal? Percentage,
    DateOnly? From,
    DateOnly? To);

/// <summary>La referencia del documento que se ajusta o reemplaza.</summary>
public sealed record PayrollReferenceData(string? Number, string? Cune, DateTime IssuedUtc);

/// <summary>Los datos de un documento de nómina electrónica: tipo, numeración, ambiente,
/// empleador y trabajador, periodo y fechas, medio de pago, conceptos devengados y deducidos
/// con sus totales y el neto a pagar.
///
/// <b>Adjustment y Reference</b> describen una nómina de ajuste: <c>Adjustment</c>
/// indica el tipo de ajuste (en una original va <b>null</b>), y
/// <c>Reference</c> lleva el número, el CUNE y la fecha de la nómina que se ajusta.
/// </summary>
public sealed record PayrollDocumentData(
    PayrollDocumentKind Kind,
    PayrollAdjustmentType? Adjustment,
    string Prefix,
    long Consecutive,
    string Number,
    DateTime IssuedLocal,
    FiscalEnvironment Environment,
    string? TestSetId,
    PayrollEmployerData Employer,
    PayrollWorkerData Worker,
    DateOnly PeriodFrom,
    DateOnly PeriodTo,
    DateOnly HireDate,
    DateOnly? TerminationDate,
    decimal DaysWorked,
    IReadOnlyList<DateOnly> PaymentDates,
    string PaymentMeansCode,
    IReadOnlyList<PayrollItemData> Earnings,
    IReadOnlyList<PayrollItemData> Deductions,
    decimal TotalEarnings,
    decimal TotalDeductions,
    decimal Net,
    PayrollReferenceData Reference);
