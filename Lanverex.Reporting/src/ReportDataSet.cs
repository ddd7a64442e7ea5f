using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>
/// Rows of a report with their fields. A field is looked up once by name or label,
/// case-insensitively, and then read from each row by index.
/// </summary>
public sealed class ReportDataSet(IReadOnlyList<ReportFieldDto> fields, IReadOnlyList<object?[]> rows)
{
    /// <summary>Secondary lists for bands with <see cref="ReportBand.ListKey"/>.</summary>
    public Dictionary<string, ReportDataSet> Lists { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Fields of the rows.</summary>
    public IReadOnlyList<ReportFieldDto> Fields { get; } = fields;

    public IReadOnlyList<object?[]> Rows { get; } = rows;

    readonly Dictionary<string, int> _index = BuildIndex(fields);

    /// <summary>
    /// Only the query is trimmed, not the stored names. Null or unknown fields give -1.
    /// </summary>
    public int IndexOf(string? field)
        => field is not null && _index.TryGetValue(field.Trim(), out var i) ? i : -1;

    /// <summary>Attaches a secondary list (e.g. invoice lines) under the given list key.</summary>
    public ReportDataSet With(string list, ReportDataSet rows)
    {
        // Keys are case-insensitive. A second list under the same key replaces the first.
        Lists[list] = rows;
        return this;
    }

    /// <summary>
    /// Names go in before labels, so a label never shadows another field's name. Among duplicates
    /// the lowest index wins.
    /// </summary>
    static Dictionary<string, int> BuildIndex(IReadOnlyList<ReportFieldDto> fields)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < fields.Count; i++)
            map.TryAdd(fields[i].Name, i); // the first one wins

        for (var i = 0; i < fields.Count; i++)
            map.TryAdd(fields[i].Label, i); // labels are looked up too
        return map;
    }
}
