/*
 * Immutable records pairing a cash report with its document frame, plus tax and count row data.
 */
using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Documents;

public sealed record CashPrint(CashReportDto Report, DocumentFrame Frame);

public sealed record CashTaxRow(string Name, bool Liquor, decimal Base, decimal Tax);

/// <summary>
/// Difference is passed in, not computed from Expected and Counted.
/// </summary>
public sealed record CashCountRow(string Name, decimal Expected, decimal Counted, decimal Difference, string Currency);
