namespace Lanverex.Contracts;

/// <summary>Un cobro registrado en el documento fiscal.</summary>
public sealed record FiscalPaymentDto(
    string Name,
    int Code,
    decimal Amount,
    bool Foreign = false,
    string? Currency = null,
    decimal? ForeignAmount = null);
