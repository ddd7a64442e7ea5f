namespace Lanverex.Contracts;

// Contratos del hardware en la PC de la caja.

public sealed record FiscalPrintResult(
    bool Success,
    string Message,
    // Serie/tipo que usó la impresora — la ticketera los necesita para el DTE.
    string? Number = null,
    string? MachineSerial = null,
    int? ZNumber = null);

public sealed record FiscalPrinterStatusDto(
    DeviceState State,
    string Message,
    string? MachineSerial = null,
    string? LastInvoice = null,
    int? LastZ = null);

// MH: códigos estándar del medio de pago (Anexo II apéndice 2).
public static class FiscalPaymentCodes
{
    /// <summary>
    /// When foreign is set, kind only chooses between 20 for Cash and 21 for everything else. Kind
    /// matching is case-sensitive, so an unknown or differently cased kind falls to 16.
    /// </summary>
    public static int Default(string kind, bool foreign) => foreign
        ? (kind == "Cash" ? 20 : 21)
        : kind switch
        {
            "Cash" => 1,
            "Card" => 9,
            "Transfer" => 5,
            "CustomerCredit" => 13,
            _ => 16, // Otro
        };
}

/// <summary>
/// SaleProblem checks a failed read first, then instability, then zero or negative weight; null
/// means the weight can be billed.
/// </summary>
public sealed record ScaleReading(
    bool Success,
    decimal WeightKg,
    bool Stable,
    string Message)
{
    /// <summary>Si la lectura no sirve para facturar, el mensaje para el
    /// cajero.</summary>
    public string? SaleProblem => !Success ? Message
        : !Stable ? "El peso no está estable. Espere a que la balanza se quede quieta."
        : WeightKg <= 0 ? "La balanza marca cero. Coloque el producto y espere."
        : null;
}

public sealed record CardChargeResult(
    bool Approved,
    string? ApprovalCode,
    string? CardBrand,
    string? CardLast4,
    string? TransactionId,
    string Message);

public sealed record FingerImageDto(
    int Width,
    int Height,
    string Pixels, // base64 de bytes 8-bit gris, fila por fila
    int Dpi = 500);
