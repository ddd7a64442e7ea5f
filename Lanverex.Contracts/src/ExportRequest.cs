/*
 * Immutable export description: format, title, columns, rows of string cells, and optional filters
 * and totals that default to null.
 */
namespace Lanverex.Contracts;

public sealed record ExportRequest(ExportFormat Format, string Title, IReadOnlyList<ExportColumn> Columns, IReadOnlyList<IReadOnlyList<string>> Rows, IReadOnlyList<string>? Filters = null, IReadOnlyList<string>? Totals = null);
