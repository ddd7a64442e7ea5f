/*
 * Immutable records carrying digital printer data: settings to save, a test outcome, and one
 * sale's fiscal document with status, attempt count and last error.
 */
namespace Lanverex.Contracts;

public sealed record SaveDigitalPrinterSettingsRequest(
    DigitalPrinterProviderKind Provider,
    bool Production,
    string? Username,
    string? Secret,
    string? Endpoint,
    string? Series);

public sealed record DigitalPrinterTestDto(bool Ok, string Message);

/// <summary>
/// DocumentNumber, ControlNumber, IssuedUtc and Url are nullable, whereas CreatedUtc always holds a
/// value.
/// </summary>
public sealed record DigitalDocumentDto(
    Guid Id,
    Guid SaleId,
    string SaleNumber,
    FiscalDocumentKind Kind,
    DigitalDocumentStatusKind Status,
    string? DocumentNumber,
    string? ControlNumber,
    DateTime? IssuedUtc,
    string? Url,
    DateTime CreatedUtc,
    decimal Total,
    string? CustomerName,
    int Attempts,
    string? LastError,
    bool IsTest);
