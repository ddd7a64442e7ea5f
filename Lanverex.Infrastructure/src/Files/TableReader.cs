using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using Lanverex.Application;

namespace Lanverex.Infrastructure.Files;

/// <summary>Reads an uploaded .xlsx/.csv into string rows (first row is the header) using
/// ClosedXML's formatted text, and resolves columns by name, tolerating the many headings a
/// real inventory file uses. Headings are normalised (accents, case, separators) before
/// comparison.</summary>
internal static class TableReader
{
    /// <summary>First row = header row. Excel cells come back as their formatted display value;
    /// a number whose decimals that display would lose falls back to invariant text.</summary>
    public static async Task<List<string[]>> ReadAsync(
        Stream content, string fileName, int maxRows, CancellationToken ct)
    {
        var rows = Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".xlsx" => ReadExcel(content),
            ".csv" or ".txt" or ".tsv" => await ReadCsvAsync(content, ct),
            _ => throw new AppException(AppErrorKind.Validation, "import.format", "Formato no soportado. Use .xlsx o .csv."),
        };
        // The header row is not counted, so a header plus maxRows data rows passes; an empty list
        // gives -1 and passes too.
        if (rows.Count - 1 > maxRows)
            throw new AppException(AppErrorKind.Validation, "import.too_many", $"Máximo {maxRows:N0} filas por archivo.");
        return rows;
    }

    private static List<string[]> ReadExcel(Stream content)
    {
        using var book = new XLWorkbook(content);
        // Only the first worksheet is read. RangeUsed is null when the sheet has no used cells,
        // which gives no rows at all.
        var sheet = book.Worksheets.First().RangeUsed();
        if (sheet is null) return [];
        return sheet.Rows()
            .Select(r => r.Cells().Select(CellText).ToArray())
            .ToList();
    }

    /// <summary>The cell's formatted text. A numeric cell whose formatted text does not read
    /// back as the same number falls to the invariant general format that keeps its decimals.</summary>
    private static string CellText(IXLCell cell)
    {
        var formatted = cell.GetFormattedString();
        if (cell.DataType != XLDataType.Number) return formatted;
        decimal numeric;
        try
        {
            numeric = (decimal)cell.GetDouble();
        }
        catch (OverflowException)
        {
            return formatted; // beyond decimal range; the formatted display value is all we have.
        }
        try
        {
            // A display that rounds the value, such as 1234.5678 shown as "1,234.57", reads back
            // as a different number and falls through to the invariant text.
            if (Num(formatted) == numeric) return formatted;
        }
        catch (AppException)
        {
            // Formatted text that does not parse as a number.
        }
        var g = numeric.ToString("0.############", CultureInfo.InvariantCulture);
        var dot = g.IndexOf('.');
        // Num treats exactly three decimals as grouping ("1.125" reads as 1125), so a zero is
        // added: "1.1250" reads back as 1.125.
        return dot >= 0 && g.Length - dot - 1 == 3 ? g + "0" : g;
    }

    private static async Task<List<string[]>> ReadCsvAsync(Stream content, CancellationToken ct)
    {
        using var reader = new StreamReader(content, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var raw = (await reader.ReadToEndAsync(ct)).Replace("\r\n", "\n").Split('\n');
        if (raw.Length == 0) return [];
        var first = raw[0];
        // The separator is whichever of ';' ',' or tab occurs most in the first line, quoted text
        // included. On a tie, or when none occurs, the earlier one in this list wins because
        // OrderByDescending is stable.
        var sep = new[] { ';', ',', '\t' }.OrderByDescending(c => first.Count(x => x == c)).First();
        // Blank lines are dropped, including the empty entry after a final line break. Rows may
        // differ in length.
        return raw
            .Where(l => l.Length > 0)
            .Select(l => SplitCsv(l, sep))
            .ToList();
    }

    private static string[] SplitCsv(string line, char sep)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // Inside quotes a doubled quote is a literal quote; any other quote toggles
                // quoting and is not kept.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (ch == sep && !quoted) { cells.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        cells.Add(sb.ToString());
        return [.. cells];
    }

    /// <summary>Lower-case, no accents, so "Descripción " and "descripcion" match.</summary>
    public static string Normalize(string s) =>
        new string(s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark
                        && !char.IsWhiteSpace(c) && c != '_' && c != '.')
            .ToArray());

    /// <summary>
    /// Culture-robust decimal parsing. <c>decimal.Parse</c> under the es culture rejects a
    /// thousands-only number ("1.250", "€ 12.000") because a lone '.' is read as a decimal point.
    /// Here the decimal mark is whichever of ',' / '.' comes LAST (when both exist), and a single
    /// separator followed by exactly 3 digits is treated as grouping. Invariant formatted text
    /// (e.g. "1,234.5") still reads correctly: by the same rule the last '.' is the decimal point there.
    /// </summary>
    public static decimal? Num(string? s)
    {
        if (s is null) return null;
        // Only digits, ',', '.' and '-' survive, so currency signs, spaces and letters drop out:
        // "€ 12.000" becomes "12.000".
        var raw = new string(s.Where(c => char.IsDigit(c) || c is ',' or '-' or '.').ToArray());
        if (raw.Trim('-').Length == 0)
        {
            // Reject non-numeric text instead of coercing it to 0. Sentinels and a value with no
            // digits at all are a blank cell, not an error.
            if (s.Trim().Trim('-').Length > 0)
            {
                // Text with no digits is an error unless it is N/A or NA. Blank or dash-only text
                // is null.
                var upper = s.Trim().ToUpperInvariant();
                if (upper != "N/A" && upper != "NA")
                    throw new AppException(AppErrorKind.Validation, "import.number", $"«{s}» no es un número válido.");
            }
            return null;
        }
        var lastComma = raw.LastIndexOf(',');
        var lastDot = raw.LastIndexOf('.');
        // With both marks, the later one is the decimal point: "1.234,56" and "1,234.56" both give
        // 1234.56.
        if (lastComma >= 0 && lastDot >= 0)
            raw = lastDot > lastComma ? raw.Replace(",", "") : raw.Replace(".", "").Replace(',', '.');
        else if (lastComma >= 0)
        {
            // "12,5" gives 12.5, "1,250" gives 1250, and "1,000,000" gives 1000000.
            var commas = raw.Count(c => c == ',');
            // One comma followed by exactly 3 digits is thousands grouping, not a decimal.
            // Multiple commas are always grouping ("1,000,000").
            raw = commas == 1 && raw.Length - lastComma - 1 != 3 ? raw.Replace(',', '.') : raw.Replace(",", "");
        }
        else if (raw.Count(c => c == '.') > 1 || (lastDot >= 0 && raw.Length - lastDot - 1 == 3))
            raw = raw.Replace(".", "");
        if (!decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
            throw new AppException(AppErrorKind.Validation, "import.number", $"«{s}» no es un número válido.");
        return v;
    }

    /// <summary>
    /// Unrecognised text and null both return null, so the caller decides. Accents are not stripped
    /// here, so "si" and "sí" are both listed.
    /// </summary>
    public static bool? Bool(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "si" or "sí" or "true" or "verdadero" or "yes" or "1" or "s" or "x" => true,
        "no" or "false" or "falso" or "0" or "n" => false,
        _ => null,
    };

    /// <summary>
    /// For each field, the first alias that exactly matches a normalised header wins, with none
    /// taken by an earlier field. A field with no match maps to -1.
    /// </summary>
    public static Dictionary<string, int> MapColumns(string[] headerRow, params (string Field, string[] Aliases)[] columns)
    {
        // Aliases are compared to these normalised headings with ==, so they must already be in
        // normalised form, e.g. "codbarras" for "Cód. Barras".
        var headers = headerRow.Select(Normalize).ToArray();
        var used = new HashSet<int>();
        var map = new Dictionary<string, int>(StringComparer.Ordinal);
        // Field order matters: an earlier field claims its column first, and a repeated heading
        // goes to its first unclaimed occurrence.
        foreach (var (field, aliases) in columns)
        {
            var found = -1;
            // Alias order outranks column position: every heading is checked against the first
            // alias before the second is tried.
            foreach (var alias in aliases)
            {
                for (var i = 0; i < headers.Length && found < 0; i++)
                    if (!used.Contains(i) && headers[i] == alias) found = i;
                if (found >= 0) break;
            }
            if (found >= 0) used.Add(found);
            map[field] = found;
        }
        return map;
    }
}
