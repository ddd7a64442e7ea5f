/*
 * Builds an in-memory xlsx with two sheets and returns its bytes. The named data sheet has a bold
 * header row over the sample rows. The "Instrucciones" sheet lists each column with its help text,
 * then a general note after one empty row.
 */
using ClosedXML.Excel;

namespace Lanverex.Infrastructure.Files;

/// <summary>
/// The styling that every template-style Excel file shares: a bold header row over example
/// rows, a second "Instrucciones" tab, and columns that adapt to their content.
/// </summary>
internal static class TemplateBook
{
    public static byte[] Build(string sheet, string[] headers, object?[][] samples,
        (string Column, string Help)[] help)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(sheet);
        for (var c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
        ws.Row(1).Style.Font.Bold = true;
        // Ints and decimals are written as numbers, and anything else as text through ToString, so
        // sample cells are expected to be non-null.
        for (var r = 0; r < samples.Length; r++)
            for (var c = 0; c < samples[r].Length; c++)
                ws.Cell(r + 2, c + 1).Value = samples[r][c] switch
                {
                    int i => (XLCellValue)i,
                    decimal d => d,
                    var v => v!.ToString()!
                };
        ws.Columns().AdjustToContents();

        var guide = wb.AddWorksheet("Instrucciones");
        guide.Cell(1, 1).Value = "Columna"; guide.Cell(1, 2).Value = "Qué escribir";
        guide.Row(1).Style.Font.Bold = true;
        for (var i = 0; i < help.Length; i++)
        {
            guide.Cell(i + 2, 1).Value = help[i].Column;
            guide.Cell(i + 2, 2).Value = help[i].Help;
        }
        // Help rows fill rows 2 to help.Length + 1, so + 3 leaves one blank row. With 12 help
        // entries, the note lands on row 15.
        guide.Cell(help.Length + 3, 1).Value =
            "Borre las filas de ejemplo antes de importar. También se aceptan los encabezados " +
            "que exportan otros POS (Referencia, SKU, Descripción, Precio de venta, % IVA, Stock...).";
        guide.Columns().AdjustToContents();

        using var ms = new MemoryStream();
        wb.SaveAs(ms);
        return ms.ToArray();
    }
}
