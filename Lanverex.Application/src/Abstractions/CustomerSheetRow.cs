namespace Lanverex.Application.Abstractions;

/// <summary>Fila validada para A6: documento, nombre y consentimiento.</summary>
public sealed record CustomerSheetRow(
    int Row,
    string DocType,
    string Document,
    string Name,
    string Email,
    string Phone,
    string Address,
    bool? Consent);
