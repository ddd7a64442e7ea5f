/*
 * Immutable records that carry finished report output (tables with rows, totals, KPIs and notes)
 * and the option lists used to fill report filters.
 */
namespace Lanverex.Contracts;

public sealed record ReportKpi(string Label, string Value, ExportColumnKind Kind = ExportColumnKind.Money, string Tone = "");

/// <summary>
/// Rows and Totals hold values already formatted as strings, and the record does not check that
/// their lengths match Columns.
/// </summary>
public sealed record ReportTableDto(
    string Key,
    string Title,
    IReadOnlyList<ExportColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<string> Totals,
    IReadOnlyList<ReportKpi> Kpis,
    IReadOnlyList<string> Notes);

public sealed record NamedOption(Guid Id, string Name, string? Detail = null);

public sealed record AccountOption(string Code, string Name);

/// <summary>
/// Registers and Sellers default to null when omitted, so readers must handle them being absent,
/// unlike the other lists.
/// </summary>
public sealed record ReportFilterOptionsDto(
    IReadOnlyList<NamedOption> Branches,
    IReadOnlyList<NamedOption> Warehouses,
    IReadOnlyList<NamedOption> Categories,
    IReadOnlyList<NamedOption> Brands,
    IReadOnlyList<NamedOption> Users,
    IReadOnlyList<NamedOption> Suppliers,
    IReadOnlyList<AccountOption> Accounts,
    IReadOnlyList<NamedOption>? Registers = null,
    IReadOnlyList<NamedOption>? Sellers = null);
