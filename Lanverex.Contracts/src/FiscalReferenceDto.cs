namespace Lanverex.Contracts;

/// <summary>
/// Documento fiscal que la Nota de crédito referencia (Art. 5.18.4.r).
/// </summary>
public sealed record FiscalReferenceDto(
    string Number,
    string MachineSerial,
    DateTime Date,
    string? ControlNumber = null);
