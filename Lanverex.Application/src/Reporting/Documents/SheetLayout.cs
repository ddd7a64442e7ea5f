using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Inventory;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

// Lo que se repite en los documentos en hoja carta: las columnas, los totales, las firmas.
internal static class SheetLayout
{
    // `Grow`: si el texto no cabe en su columna, se parte en líneas y engrosa la fila,
    // en vez de cortarse. La descripción lleva; el código, la cantidad y el precio no.
    internal sealed record Col(
        string Header, string Field, double Share,
        ReportTextAlign Align = ReportTextAlign.Left,
        bool Grow = false);

    // Una línea de datos: "Etiqueta    valor". `Right == null` deja solo la etiqueta.
    internal sealed record Row(string Left, string? Right = null, string? When = null);

    // La ficha de arriba: Venta / Compra, Documento / Cliente o Proveedor con sus datos.
    public static void Info(LayoutBuilder b, params Row[] rows)
    {
        var w = b.Width;
        b.Band(ReportBandKind.Detail).Space(2);
        foreach (var (left, right, when) in rows)
        {
            var d = b.Band(ReportBandKind.Detail, null, when);
            if (right is null)
            {
                d.Text(left, size: 9);
                continue;
            }

            // A 2% gap separates label and value: on width 500 the label spans 0–300 and the value
            // 310–500.
            d.Cells(
                new Cell(0, w * .6, left, null, ReportTextAlign.Left, size: 9, grow: true),
                new Cell(w * .62, w * .38, right, null, ReportTextAlign.Right, size: 9));
        }
    }

    // Una lista en una tabla ya con borde: la hoja la dibuja sola, así que varias en un
    // mismo documento quedan iguales. `list` nombra el grupo para marcarla distinto.
    public static void Table(LayoutBuilder b, string list, IReadOnlyList<Col> cols, string? note = null)
    {
        LayoutBuilder band(ReportBandKind kind) => b.Band(kind, list, null);

        band(ReportBandKind.ListHeader).Space(2)
            .Cells(Cells(b.Width, cols, header: true))
            .Separator();

        band(ReportBandKind.Detail)
            .Cells(Cells(b.Width, cols, header: false));
        // Set on b.Current, so it must come right after the Card band to stripe the data rows and
        // not the header.
        b.Current.AlternateBackground = "#f2f5fa";

        if (note is not null)
        {
            // The tripled braces print one literal pair: note "Lote" gives "    {Lote}". The same
            // name is also the band's condition.
            b.Band(ReportBandKind.Detail, list, note).Text($"    {{{note}}}", size: 8);
        }

        band(ReportBandKind.ListFooter).Separator(1.5);
    }

    private static Cell[] Cells(double w, IReadOnlyList<Col> cols, bool header)
    {
        var x = 0d;
        var cells = new Cell[cols.Count];
        // Columns are laid left to right from their shares; shares .5, .3, .2 on width 500 start
        // at 0, 250 and 400. Shares that sum to less than 1 leave the right edge empty.
        for (var i = 0; i < cols.Count; i++)
        {
            var col = cols[i];
            var width = w * col.Share;
            cells[i] = header
                ? new Cell(x, width, col.Header, null, col.Align, bold: true, size: 8.5)
                : new Cell(x, width, null, col.Field, col.Align, size: 8.5, grow: col.Grow);
            x += width;
        }

        return cells;
    }

    // Una línea de total: la etiqueta y el importe. `when` la deja ir o no.
    public static void Total(LayoutBuilder b, string label, string field,
        string? when = null, bool bold = false, double size = 9)
    {
        var w = b.Width;
        // The label fills 58–82% of the width and the amount the last 18%, right-aligned.
        b.Band(ReportBandKind.ReportFooter, null, when).Cells(
            new Cell(w * .58, w * .24, label, null, ReportTextAlign.Left, bold, size),
            new Cell(w * .82, w * .18, null, field, ReportTextAlign.Right, bold, size));
    }

    // El bloque de observaciones: el propio campo decide si va.
    public static void Notes(LayoutBuilder b, string field = "Observaciones") =>
        b.Band(ReportBandKind.ReportFooter, null, field)
            .Space(3)
            .Text("Observaciones", size: 9, bold: true, align: ReportTextAlign.Left)
            .Field(field, size: 9, align: ReportTextAlign.Left);

    // Líneas para firmar, repartidas a lo ancho en columnas iguales.
    public static void Signatures(LayoutBuilder b, params string[] labels)
    {
        var w = b.Width;
        // Two labels on width 500 give 250 each; the 4-point inset puts cells at 4 and 254, each
        // 242 wide. No labels means no cells.
        var each = w / labels.Length;

        // El guion bajo va dentro de la columna, alineado a ella, no un tercio suelto.
        b.Band(ReportBandKind.ReportFooter).Space(16).Cells(labels
            .Select((_, i) => new Cell(i * each + 4, each - 8,
                "______________________________", null, ReportTextAlign.Center))
            .ToArray())
            .Cells(labels
            .Select((l, i) => new Cell(i * each + 4, each - 8,
                l, null, ReportTextAlign.Center, size: 8.5))
            .ToArray());
    }

    // El pie como el de los informes: la frase del negocio y el número de página.
    public static void Footer(LayoutBuilder b)
    {
        b.Band(ReportBandKind.ReportFooter, null, "PieNegocio").Space(2)
            .Field("PieNegocio", align: ReportTextAlign.Center);

        Lanverex.Reporting.DocumentHeaders.PageFooter(b);
    }

    // La sucursal del almacén: así la búsqueda de encabezados elige el adecuado.
    public static async Task<Guid?> BranchOfWarehouseAsync(IDataStore data, Guid? warehouseId,
        CancellationToken ct)
    {
        // No warehouse means no query and a null result.
        if (warehouseId is null)
        {
            return null;
        }

        var wid = warehouseId.Value;
        return await data.FirstOrDefaultAsync(
            data.Query<Warehouse>().Where(x => x.Id == wid).Select(x => x.BranchId), ct);
    }

    // Las cantidades se ven como 12.5 y no 12.5000. En la cultura fija, que es como
    // se guardan los totales (sin miles): la fecha corta, sin el separador del sistema.
    public static string Qty(decimal value) =>
        value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Day first, always zero-padded, with a four-digit year.
    /// </summary>
    public static string Day(DateOnly date) =>
        date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
}
