namespace Lanverex.Reporting;

/// <summary>
/// Identification of the business and print that appears on reports: name, tax id,
/// report name, date of the print and, when applicable, of the period covered. The logo
/// goes as image bytes.
/// </summary>
public sealed record ReportRunInfo(
    string? BusinessName, string? BusinessTaxId, string ReportName,
    DateOnly? From, DateOnly? To, DateTime PrintedLocal,
    byte[]? Logo = null);
