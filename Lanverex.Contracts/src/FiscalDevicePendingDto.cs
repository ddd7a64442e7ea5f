namespace Lanverex.Contracts;

/// <summary>Documento fiscal en cola a la espera de confirmación del impresor.</summary>
public sealed record FiscalDevicePendingDto(
    Guid   SaleId,
    string SaleNumber,
    FiscalDocumentKind Kind,
    DateTime CreatedUtc,
    decimal Total,
    int    Attempts,
    string? LastError);

/// <summary>
/// Confirms a pending fiscal document; every field is nullable, so each may be absent.
/// </summary>
public sealed record ConfirmFiscalDeviceRequest(
    string? Number,
    string? MachineSerial,
    int?    ZNumber);

/// <summary>
/// Fails a pending fiscal document with the given error text.
/// </summary>
public sealed record FailFiscalDeviceRequest(string Error);
