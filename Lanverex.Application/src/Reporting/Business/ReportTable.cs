using System.Globalization;
using Lanverex.Contracts;

namespace Lanverex.Application.Reporting.Business;

/// <summary>
/// Fabrica "reportes de tabla" (<c>ReportTableDto</c>): KPIs + tabla con totales
/// + notas al pie.
///
/// La columna declara su <b>kind</b> y las celdas salen ya formateadas. El
/// redondeo (plata a 2 decimales, el resto a 4) se centraliza acá, así que el
/// export toma las celdas tal cual.
/// </summary>
internal sealed class ReportTable
{
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator whatever the server culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly List<ExportColumn> _columns = [];
    private readonly List<IReadOnlyList<string>> _rows = [];
    private readonly List<ReportKpi> _kpis = [];
    private readonly List<string> _notes = [];
    private readonly HashSet<int> _hidden = [];
    /// <summary>
    /// Null until Totals is called; a later call replaces it.
    /// </summary>
    private IReadOnlyList<string>? _totals;
    private string _key, _title;

    public ReportTable(string key, string title)
    {
        _key = key; _title = title;
    }

    public ReportTable Text(string header) => Column(header, ExportColumnKind.Text);
    public ReportTable Money(string header) => Column(header, ExportColumnKind.Money);
    public ReportTable Number(string header) => Column(header, ExportColumnKind.Number);
    public ReportTable Date(string header) => Column(header, ExportColumnKind.Date);

    /// <summary>Columna auxiliar: recibe su celda en cada fila, pero no sale en el reporte.</summary>
    public ReportTable Hidden(string header)
    {
        _hidden.Add(_columns.Count);
        return Column(header, ExportColumnKind.Text);
    }

    private ReportTable Column(string header, ExportColumnKind kind)
    {
        _columns.Add(new ExportColumn(header, kind));
        return this;
    }

    /// <summary>Una celda por columna, en el orden declarado. Los números van crudos:
    /// acá se redondean y se formatean según el <c>kind</c> de su columna.</summary>
    public void Row(params object?[] cells) => _rows.Add(Cells(cells));

    /// <summary>Fila de totales: mismo formato que el resto, se empalma al pie.</summary>
    public void Totals(params object?[] cells) => _totals = Cells(cells);

    /// <summary>
    /// Any kind other than Money gets the 4-decimal format.
    /// </summary>
    public ReportTable Kpi(string label, decimal value,
                    ExportColumnKind kind = ExportColumnKind.Money, string tone = "")
    {
        _kpis.Add(new ReportKpi(label, Format(value, kind), kind, tone));
        return this;
    }

    /// <summary>Nota al pie: decisiones y criterios que el módulo aplica de forma
    /// propia ("la publicidad no se prorratea", "el código es la columna estable").</summary>
    public void Note(string note)
    {
        // Blank or whitespace-only notes are dropped.
        if (!string.IsNullOrWhiteSpace(note))
        {
            _notes.Add(note);
        }
    }

    public int RowCount => _rows.Count;

    public ReportTableDto Build() => new(_key, _title, Shown(_columns), _rows.Select(Shown).ToList(),
        _totals is null ? null : Shown(_totals), _kpis, _notes);

    private List<T> Shown<T>(IReadOnlyList<T> cells) => cells.Where((_, i) => !_hidden.Contains(i)).ToList();

    private List<string> Cells(object?[] cells)
    {
        // Every Row and Totals call must pass exactly one value per declared column, so all
        // columns must be declared before the first row.
        if (cells.Length != _columns.Count)
        {
            throw new InvalidOperationException(
                $"El reporte {_key} tiene {_columns.Count} columnas y la fila trae {cells.Length}.");
        }

        // Each cell is rounded by its column's kind, and trailing zeros are dropped. In a Money
        // column, 1.005 becomes "1.01" and 12.50 becomes "12.5". In a Number column, 2.00005
        // becomes "2.0001".
        return cells.Select((c, i) => Cell(c, _columns[i].Kind)).ToList();
    }

    /// <summary>
    /// Null stays a null cell. An int in a Text column is written unrounded. DateOnly gets " 00:00"
    /// so it matches DateTime cells. A double that is NaN or outside decimal's range throws
    /// OverflowException on the cast.
    /// </summary>
    private static string Cell(object? value, ExportColumnKind kind) => value switch
    {
        null => null!,
        string text => text,
        decimal d => Format(d, kind),
        int i => kind == ExportColumnKind.Text
            ? i.ToString(Inv)
            : Format(i, kind),
        long l => Format(l, kind),
        double f => Format((decimal)f, kind),
        DateTime dt => dt.ToString("yyyy-MM-dd HH:mm", Inv),
        DateOnly d => d.ToString("yyyy-MM-dd", Inv) + " 00:00",
        _ => Convert.ToString(value, Inv)!
    };

    /// <summary>
    /// Plata (columna Money) a 2 decimales; el resto (Number) a 4.
    /// </summary>
    private static string Format(decimal value, ExportColumnKind kind) =>
        kind == ExportColumnKind.Money
            ? Math.Round(value, 2, MidpointRounding.AwayFromZero).ToString("0.##", Inv)
            : Math.Round(value, 4, MidpointRounding.AwayFromZero).ToString("0.####", Inv);

    /// <summary>Participación sobre un total (mix por línea, % en novedad). Protege el total cero
    /// en vez de explotar la división.</summary>
    public static decimal Share(decimal part, decimal total) =>
        total == decimal.Zero ? decimal.Zero : Math.Round(part * 100m / total, 1);

    /// <summary>Margen sobre unos ingresos, como <c>decimal</c>. Protege las ventas en cero.</summary>
    public static decimal Margin(decimal profit, decimal sales) =>
        sales == decimal.Zero ? decimal.Zero : Math.Round(profit * 100m / sales, 1);
}
