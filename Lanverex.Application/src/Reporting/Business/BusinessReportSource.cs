using System.Globalization;
using System.Text.RegularExpressions;

using Lanverex.Application.Reporting.Documents;
using Lanverex.Contracts;
using Lanverex.Reporting;

using Microsoft.Extensions.DependencyInjection;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// One business report offered as a list source for the report designer. The report's
/// filters (period, cut-off, days, grouping) come as <see cref="ListQuery.Filters"/>, and the
/// data is the SAME table the web report shows (<see cref="BusinessReportService"/>).
/// </summary>
public sealed partial class BusinessReportSource(ReportDefinition definition, IServiceProvider services) : IReportListSource
{
    /// <summary>
    /// Layouts bind to these names. The built-in designs spell "TieneTotales" and "{Notas}"
    /// literally, so renaming one means changing those too.
    /// </summary>
    public const string TotalPrefix = "Pie";
    public const string TitleField = "Titulo";
    public const string NotesField = "Notas";
    public const string HasTotalsField = "TieneTotales";
    public const string StrongField = "Destacado";

    public ReportDefinition Definition => definition;

    /// <summary>The stored source key: <c>reporte:&lt;the report&gt;</c>.</summary>
    public static string SourceKey(string reportKey) => $"reporte:{reportKey}";

    private ReportSourceDto? _info;

    public ReportSourceDto Info => _info ??= new ReportSourceDto(
        SourceKey(definition.Key),
        definition.Title,
        definition.Subtitle,
        UsesDateRange: definition.Filters.HasFlag(ReportFilters.Period),
        Fields(definition),
        null,
        null,
        ReportPageSize.Letter);

    /// <summary>Whether the report exists in this country — the fiscal reports need fiscal printers.</summary>
    public bool Available => IsAvailable(definition);

    internal static bool IsAvailable(ReportDefinition def) => ReportCatalog.Available(def);

    /// <summary>
    /// The report as PDF fields: one field per column, the variable column titles, a
    /// per-column total, the title, the applied filters, whether there is a totals row,
    /// and the row's strong-row flag on the totals reports.
    /// </summary>
    public static IReadOnlyList<ReportFieldDto> Fields(ReportDefinition def)
    {
        var columns = BusinessReportColumns.Of(def.Key);
        var fields = columns.Select(c => new ReportFieldDto(c.FieldName, c.FieldLabel, Type(c.Kind))).ToList();
        // Columns whose header varies get their title as a field of its own.
        fields.AddRange(columns.Where(c => c.HasVariableHeader)
            .Select(c => new ReportFieldDto(c.FieldName + TitleField, $"Título de «{c.FieldLabel}»", ReportFieldType.Text)));
        // Every column gets a total field, text columns included. It stays empty when the table
        // has no totals row.
        fields.AddRange(columns.Select(c => new ReportFieldDto(TotalPrefix + c.FieldName, $"Totales · {c.FieldLabel}", Type(c.Kind))));
        fields.Add(new ReportFieldDto(TitleField, "Título del reporte", ReportFieldType.Text));
        fields.Add(new ReportFieldDto(NotesField, "Filtros aplicados", ReportFieldType.Text));
        fields.Add(new ReportFieldDto(HasTotalsField, "Tiene fila de totales", ReportFieldType.Boolean));
        // The strong-row field exists only on totals reports. ToDataSet checks the same condition
        // before writing it, otherwise the index lookup would throw.
        if (def.Section == ReportSection.Accounting)
        {
            fields.Add(new ReportFieldDto(StrongField, "Fila destacada (títulos y subtotales)", ReportFieldType.Boolean));
        }
        return fields;
    }

    private static ReportFieldType Type(ExportColumnKind kind) => kind switch
    {
        ExportColumnKind.Number => ReportFieldType.Number,
        ExportColumnKind.Money => ReportFieldType.Money,
        ExportColumnKind.Date => ReportFieldType.Date,
        _ => ReportFieldType.Text,
    };

    public async Task<ReportDataSet> LoadAsync(
        Actor actor, ReportPeriod period, IReadOnlyDictionary<string, string>? filters, CancellationToken ct = default)
    {
        var def = definition;
        var parsed = ReportQueryFilters.FromFilters(filters);
        // Period bounds are sent only when the report takes a period. The cut-off falls back to
        // the period's end, the days to DefaultDays, and the grouping to the report's first one.
        // Fits picks the grouping the same way, so the two must stay in step.
        var query = parsed with
        {
            From = def.Filters.HasFlag(ReportFilters.Period) ? period.From : null,
            To = def.Filters.HasFlag(ReportFilters.Period) ? period.To : null,
            Cutoff = def.Filters.HasFlag(ReportFilters.Cutoff) ? parsed.Cutoff ?? period.To : null,
            Days = def.Filters.HasFlag(ReportFilters.Days) ? parsed.Days ?? DefaultDays(def) : null,
            Grouping = parsed.Grouping ?? def.Groupings?.FirstOrDefault()?.Value,
        };
        var service = services.GetRequiredService<BusinessReportService>();
        var table = await service.RunAsync(actor, def.Key, query, ct);
        return ToDataSet(def, table);
    }

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static int? DefaultDays(ReportDefinition def)
    {
        var options = def.DayOptions;
        if (options is null || options.Count == 0) return null;
        // Prefers 90 days, then 30, and otherwise the first option, so [7, 30, 60] gives 30.
        return options.Contains(90) ? 90 : options.Contains(30) ? 30 : options[0];
    }

    /// <summary>
    /// The SAME table the web report shows, as a data set: one typed value per matched
    /// column, the title and notes repeated on every row, and "Pie"+field the total row's
    /// cell of the same column (empty where there is none). Columns that match no field
    /// are left out.
    /// </summary>
    internal static ReportDataSet ToDataSet(ReportDefinition def, ReportTableDto table)
    {
        var fields = Fields(def);
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < fields.Count; i++) index[fields[i].Name] = i;

        var columns = BusinessReportColumns.Of(def.Key);
        // Each defined column binds to at most one table column, the first whose header matches. A
        // later header that also matches stays unmapped, and its cells are dropped.
        var matched = new HashSet<int>();
        var mapping = new BusinessColumn?[table.Columns.Count];
        for (var i = 0; i < table.Columns.Count; i++)
            for (var s = 0; s < columns.Count; s++)
                if (!matched.Contains(s) && columns[s].Matches(table.Columns[i].Header))
                {
                    matched.Add(s);
                    mapping[i] = columns[s];
                    break;
                }

        var notes = string.Join(" · ", table.Notes);
        var strongCapable = def.Section == ReportSection.Accounting;
        var rows = new List<object?[]>(table.Rows.Count);
        foreach (var row in table.Rows)
        {
            var values = new object?[fields.Count];
            for (var c = 0; c < mapping.Length; c++)
            {
                if (mapping[c] is not { } column) continue;
                // A row shorter than the header gives empty values for its missing cells.
                values[index[column.FieldName]] = Value(c < row.Count ? row[c] : null, column.Kind);
                if (column.HasVariableHeader) values[index[column.FieldName + TitleField]] = table.Columns[c].Header;
                var totals = table.Totals;
                if (totals is not null && c < totals.Count)
                    values[index[TotalPrefix + column.FieldName]] = Value(totals[c], column.Kind);
            }
            values[index[TitleField]] = table.Title;
            values[index[NotesField]] = notes;
            values[index[HasTotalsField]] = table.Totals is not null;
            if (strongCapable) values[index[StrongField]] = IsStrong(table, row);
            rows.Add(values);
        }
        return new ReportDataSet(fields, rows);
    }

    private static object? Value(string? cell, ExportColumnKind kind)
    {
        if (string.IsNullOrEmpty(cell)) return null;
        switch (kind)
        {
            // With the invariant culture "1,234.50" parses to 1234.50, while a currency sign gives
            // null.
            case ExportColumnKind.Money:
            case ExportColumnKind.Number:
                // a cell that isn't a plain figure stays empty.
                if (!decimal.TryParse(cell, NumberStyles.Number, Inv, out var number)) return null;
                return number;
            case ExportColumnKind.Date:
                // Only "yyyy-MM-dd HH:mm" parses, so a bare date gives null. A time of exactly
                // 00:00 yields a DateOnly, and any other time a DateTime.
                if (!DateTime.TryParseExact(cell, "yyyy-MM-dd HH:mm", Inv, DateTimeStyles.None, out var at)) return null;
                return at.TimeOfDay == TimeSpan.Zero ? DateOnly.FromDateTime(at) : at;
            default:
                return cell;
        }
    }

    /// <summary>Whether a row is one of the totals report's EMPHASIZED ones — a title row, or a class subtotal.</summary>
    private static bool IsStrong(ReportTableDto table, IReadOnlyList<string> row)
    {
        // Only Label columns count. A label longer than three characters is strong if it starts
        // with "Total " (case-sensitive) or has a letter and no lower case. "ACTIVO" and "Total
        // ventas" are strong, but "ABC" is not.
        for (var i = 0; i < row.Count && i < table.Columns.Count; i++)
            if (table.Columns[i].Kind == ExportColumnKind.Text)
            {
                var label = row[i];
                if (label is { Length: > 3 } && (label.StartsWith("Total ", StringComparison.Ordinal)
                    || (label.Any(char.IsLetter) && label == label.ToUpperInvariant()))) return true;
            }
        return false;
    }

    /// <summary>
    /// A layout fits only if every used field that names a column appears in the grouping. The name
    /// can match the field name, the label, the total or the title field. Names matching no column
    /// are ignored.
    /// </summary>
    public bool Fits(ReportLayout layout, IReadOnlyDictionary<string, string>? filters)
    {
        // the outer grouping this instantiation will run with (the filter, else the report's own)
        var grouping = ReportQueryFilters.FromFilters(filters).Grouping ?? definition.Groupings?.FirstOrDefault()?.Value;
        var columns = BusinessReportColumns.Of(definition.Key);
        foreach (var name in UsedFields(layout))
        {
            var column = columns.FirstOrDefault(c => Same(name, c.FieldName)
                || Same(name, c.FieldLabel) || Same(name, TotalPrefix + c.FieldName) || Same(name, c.FieldName + TitleField));
            if (column is not null && !column.AppearsIn(grouping)) return false;
        }
        return true;
    }

    private static bool Same(string a, string b) => string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every PDF field the design uses — structurally (no rendering).</summary>
    internal static IEnumerable<string> UsedFields(ReportLayout layout)
    {
        foreach (var group in layout.Groups)
            if (!string.IsNullOrWhiteSpace(group.Field)) yield return group.Field;
        foreach (var band in layout.Bands)
        {
            foreach (var name in Condition(band.VisibleWhen)) yield return name;
            foreach (var element in band.Elements)
            {
                if (!string.IsNullOrWhiteSpace(element.Field)) yield return element.Field;
                foreach (Match token in FieldToken().Matches(element.Text ?? "")) yield return token.Groups[1].Value;
                foreach (var name in Condition(element.VisibleWhen)) yield return name;
            }
        }
    }

    private static IEnumerable<string> Condition(string? when)
    {
        if (string.IsNullOrWhiteSpace(when)) yield break;
        // Drops any leading '!' and keeps the text before the first '=' or '!', so "!Destacado"
        // gives "Destacado" and "Tipo!=X" gives "Tipo". A condition that starts with an operator
        // is returned whole.
        var name = when.Trim().TrimStart('!');
        var op = name.IndexOfAny(['=', '!']);
        yield return (op > 0 ? name[..op] : name).Trim();
    }

    [GeneratedRegex(@"\{([^{}]{1,60})\}")]
    private static partial Regex FieldToken();
}
