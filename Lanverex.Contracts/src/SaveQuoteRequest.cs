namespace Lanverex.Contracts;

/// <summary>Cabecera editable de una cotización.</summary>
public sealed record SaveQuoteRequest(
    QuoteType Type,
    DateOnly? ValidUntil,
    string? Notes);
