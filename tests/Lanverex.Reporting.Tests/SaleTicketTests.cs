/*
 * Checks the sale ticket on each of its output paths: the report engine's layout of a sale, the
 * raster image drawn from that layout, the text inside the ticket PDF, and a page-footer total
 * over a layout with two detail bands. Sale is a two-line cash sale whose figures agree with each
 * other, and Frame carries the business header and the print time handed to the engine run.
 */
using System.IO.Compression;
using System.Text;
using Lanverex.Contracts;

namespace Lanverex.Reporting.Tests;

public class SaleTicketTests
{
    /// <summary>
    /// Line totals are 23800 + 7200 = 31000, bases 20000 + 6050 = 26050 and taxes 3800 + 1150 =
    /// 4950 at 19 %, and 50000 in cash against a 31000 total leaves 19000 change.
    /// </summary>
    private static readonly SaleDto Sale = new(
        Guid.NewGuid(), SaleType.Sale, "POS-000042", new DateTime(2026, 3, 2, 15, 30, 0, DateTimeKind.Utc),
        "Caja 1", "Ana", Guid.NewGuid(), "Consumidor final", "222222222222",
        Gross: 31000m, Discount: 0m, Base: 26050m, Tax: 4950m, Total: 31000m, Change: 19000m,
        OriginalSaleId: null, OriginalNumber: null, Reason: null, IsInternal: false,
        Lines:
        [
            new(1, Guid.NewGuid(), "7701", "Café molido", "UND", 2m, 11900m, 23800m, 0m, 20000m, 3800m, 23800m, "IVA", 19m, 0m),
            new(2, Guid.NewGuid(), "7702", "Pan tajado", "UND", 1m, 7200m, 7200m, 0m, 6050m, 1150m, 7200m, "IVA", 19m, 0m),
        ],
        Payments: [new(PayMethod.Cash, 31000m, 50000m, 19000m, null, null, null)]);

    private static readonly DocumentFrame Frame = new(
        [], "Tienda La Esquina", "La Esquina SAS", "NIT 900123456-8", "Responsable de IVA", "", "", "",
        "Calle 1 # 2-3", "6011234567", "", "", "Gracias por su compra", "", "Software Lanverex",
        new DateTime(2026, 3, 2, 10, 30, 0), "America/Bogota");

    [Fact]
    public void Engine_lays_out_the_lines_and_totals_and_the_raster_inks_them()
    {
        var data = SaleDocument.Schema.Build(new SalePrint(Sale, null, Frame, false));
        var document = ReportEngine.Build(SaleDocument.Ticket(80), data,
            new ReportRunInfo("Tienda La Esquina", null, "Venta", null, null, Frame.PrintedLocal));

        var page = Assert.Single(document.Pages);
        var values = page.Items.Select(i => i.Value).ToList();
        Assert.Contains("Café molido", values);
        Assert.Contains("Pan tajado", values);
        Assert.Contains("TOTAL", values);
        // The separators are stripped so the check holds whether the amount is grouped with dots
        // or with commas.
        Assert.Contains(values, v => v is not null && v.Replace(".", "").Replace(",", "") == "$ 31000");
        Assert.Contains("Tienda La Esquina", values);

        var image = Assert.Single(ReportRasterWriter.Write(document));
        // 576 dots is 72 millimetres at the 8 dots per millimetre that Ink assumes.
        Assert.Equal(576, image.Width);
        // The product name is drawn where the engine placed it, and nothing is drawn in the gap
        // left of the right-aligned total amount.
        var name = page.Items.First(i => i.Value == "Café molido");
        Assert.True(Ink(image, name.X, name.Y, name.Element.Width, name.Height) > 20);
        var total = page.Items.Last(i => i.Value == "TOTAL");
        Assert.True(Ink(image, total.X, total.Y, 20, total.Height) > 20);
        Assert.Equal(0, Ink(image, total.X + 30, total.Y, 8, total.Height));
    }

    [Fact]
    public void Ticket_pdf_writes_the_lines_and_totals_as_text()
    {
        var ticket = SaleTicketLayout.Build(Sale, [new PrintLine(PrintLineKind.Text, "Tienda La Esquina", PrintAlign.Center, true)],
            [], "02/03/2026 10:30", showTaxBreakdown: false, copy: false, openDrawer: true);

        var pdf = TicketPdf.Render(ticket, 80);

        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.4", text);
        // Latin-1 maps each byte to one character, so the index found in the text is also the byte
        // offset where the first stream's data starts, 7 characters after the keyword begins.
        var start = text.IndexOf("stream\n", StringComparison.Ordinal) + 7;
        using var zlib = new ZLibStream(new MemoryStream(pdf[start..]), CompressionMode.Decompress);
        using var reader = new StreamReader(zlib, Encoding.Latin1);
        var content = reader.ReadToEnd();
        Assert.Contains("(Caf\u00e9 molido) Tj", content);
        Assert.Contains("(Pan tajado) Tj", content);
        // The spaces pad the label out to the amount within one text run, and the unescaped dot
        // also matches a comma used as the thousands separator.
        Assert.Matches(@"TOTAL +\$ 31.000\) Tj", content);
    }

    [Fact]
    public void Page_footer_total_counts_each_row_once_with_two_detail_bands()
    {
        var layout = LayoutBuilder.Page()
            .Band(ReportBandKind.Detail).Field("name")
            .Band(ReportBandKind.Detail).Field("amount")
            .Band(ReportBandKind.PageFooter).Total("Total", "amount")
            .Build();
        var data = new ReportDataSet(
            [new ReportFieldDto("name", "Nombre", ReportFieldType.Text), new ReportFieldDto("amount", "Valor", ReportFieldType.Number)],
            [["Café", 10m], ["Pan", 20m]]);

        var page = Assert.Single(ReportEngine.Build(layout, data, new ReportRunInfo(null, null, "Prueba", null, null, DateTime.Now)).Pages);

        // Each row passes through both detail bands, and the footer must still add 10 + 20 = 30
        // rather than counting each row twice for 60.
        var total = page.Items.Last(i => i.Element.Kind == ReportElementKind.Total).Value;
        Assert.Equal("30", total);
    }

    /// <summary>Black dots inside a box given in millimetres (8 dots per millimetre).</summary>
    private static int Ink(RasterImage image, double x, double y, double width, double height)
    {
        var count = 0;
        // Millimetres become dots by multiplying by 8 and truncating, and both loops stop at the
        // image edge; for example, a box starting at x = 2.5 mm begins at column 20.
        for (var row = (int)(y * 8); row < Math.Min(image.Height, (int)((y + height) * 8)); row++)
            for (var col = (int)(x * 8); col < Math.Min(image.Width, (int)((x + width) * 8)); col++)
                if (image.IsBlack(col, row)) count++;
        return count;
    }
}
