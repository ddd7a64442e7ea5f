using Lanverex.Contracts;

namespace Lanverex.Application.Retail;

/// <summary>
/// Datos para imprimir un comprobante de retencion (IVA o Islr).
/// </summary>
public sealed record WithholdingVoucherPrint(
    WithholdingVoucherType Kind,
    string Number,
    DateOnly IssuedOn,

    /// <summary>Introduccion del comprobante: mes y ano al que corresponde la retencion (p. ej. "Enero 2026").</summary>
    string Period,

    string Agent,
    string AgentTaxId,
    string? AgentAddress,

    /// <summary>Sujeto a retencion: el proveedor.</summary>
    string Supplier,
    string? SupplierTaxId,

    string Invoice,
    string? ControlNumber,
    DateOnly? InvoiceDate,

    /// <summary>Una fila por linea de detalle del documento de retencion.</summary>
    IReadOnlyList<WithholdingVoucherLine> Lines,
    bool Annulled,
    byte[]? Logo = null)
{
    /// <summary>
    /// Recomputed from Lines on every read, so it follows the current rows; no lines gives 0, and
    /// withholdings of 75 and 25 total 100. Annulled does not zero this total.
    /// </summary>
    public decimal Withheld => Lines.Sum(l => l.Withheld);
}

/// <summary>
/// Una linea del comprobante de retencion.
/// </summary>
public sealed record WithholdingVoucherLine(
    string Concept,
    decimal Total,
    decimal Exempt,
    decimal Base,
    decimal RatePercent,
    decimal Tax,
    decimal WithheldPercent,
    decimal Withheld);
