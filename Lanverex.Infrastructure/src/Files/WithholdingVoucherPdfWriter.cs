using System.Globalization;
using System.Runtime.CompilerServices;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace Lanverex.Infrastructure.Files;

/// <summary>
/// Writes a Venezuelan withholding voucher as a US Letter landscape PDF.
///
/// Both fiscal forms share this layout: the agent's name, RIF and address, the
/// number and the legal basis; the month, the agent, the subject and their RIF;
/// the table of base and amount; and the net withheld. The columns that differ — the
/// rate, exempt amount and tax for IVA, the concept and the withholding rate for
/// ISLR — are taken from the data, which knows which form this is.
/// </summary>
internal sealed class WithholdingVoucherPdfWriter : IWithholdingVoucherRenderer
{
    private const string Family = "Arial";
    private static readonly XColor Ink = XColor.FromArgb(0x1E, 0x29, 0x3B);
    private static readonly XColor Muted = XColor.FromArgb(0x64, 0x74, 0x8B);
    private static readonly XColor Rule = XColor.FromArgb(0xCB, 0xD5, 0xE1);
    private static readonly XColor Band = XColor.FromArgb(0xF1, 0xF5, 0xF9);
    private static readonly XColor Accent = XColor.FromArgb(0x1E, 0x40, 0xAF);

    static WithholdingVoucherPdfWriter()
    {
        // The kit's static constructor registers the font mapping; PdfSharp 6
        // needs it before any font is used, whoever calls first.
        RuntimeHelpers.RunClassConstructor(typeof(ReportExporter).TypeHandle);
    }

    /// <summary>Amounts are in the country's convention, as the form shows them.</summary>
    private static CultureInfo Culture => CountryFormat.Culture;

    /// <summary>
    /// Two decimals, with grouping, decimal separator and negative sign taken from the country
    /// culture.
    /// </summary>
    private static string Money(decimal v) => v.ToString("N2", Culture);
    /// <summary>
    /// Up to two decimals with trailing zeros dropped: 75 prints "75 %".
    /// </summary>
    private static string Percent(decimal v) => v.ToString("0.##", Culture) + " %";

    public byte[] Render(WithholdingVoucherPrint d)
    {
        using var doc = new PdfDocument();
        doc.Info.Creator = "Lanverex";
        // Any kind other than Vat is laid out as ISLR: heading, legal text, headers, cells and
        // total label.
        bool vat = d.Kind == WithholdingVoucherType.Vat;
        string heading = vat ? "COMPROBANTE DE RETENCIÓN DEL IVA"
                             : "COMPROBANTE DE RETENCIÓN DEL ISLR";
        doc.Info.Title = $"{heading} {d.Number}";

        var page = doc.AddPage();
        // 792pt by 612pt. With 40pt margins `inner` is 712.
        page.Width = XUnit.FromMillimeter(279.4);   // US Letter landscape.
        page.Height = XUnit.FromMillimeter(215.9);
        using var g = XGraphics.FromPdfPage(page);

        double width = page.Width.Point, inner = width - 80;
        var regular = new XFont(Family, 8.5);
        var small = new XFont(Family, 7);
        var bold = new XFont(Family, 8.5, XFontStyleEx.Bold);
        var ink = new XSolidBrush(Ink);
        var muted = new XSolidBrush(Muted);

        // Letterhead: logo (when the agent set one), agent, RIF, and the form's title.
        double top = 40, textX = 40;
        var logo = d.Logo;
        // Unlike the certificate, the logo is top-aligned in a box of at most 120×30, and the text
        // is pushed right by its width plus 10pt.
        if (logo is { Length: > 0 } && LogoImage.Size(logo) is not null) // PdfSharp cannot decode animated or CMYK files
            try
            {
                using var image = XImage.FromStream(new MemoryStream(logo));
                var (drawnWidth, drawnHeight) = LogoImage.Fit(logo, maxWidth: 120, maxHeight: 30);
                g.DrawImage(image, 40, top, drawnWidth, drawnHeight);
                textX = 40 + drawnWidth + 10;
            }
            catch (Exception e) when (e is InvalidOperationException or NotSupportedException or ArgumentException) { }
        g.DrawString(d.Agent, new XFont(Family, 13, XFontStyleEx.Bold), ink,
            new XPoint(textX, top + 12));
        g.DrawString("RIF " + d.AgentTaxId, regular, muted, new XPoint(textX, top + 26));
        g.DrawString(heading, new XFont(Family, 12, XFontStyleEx.Bold), new XSolidBrush(Accent),
            new XRect(40, top, inner, 14), XStringFormats.TopRight);
        g.DrawString("N.º " + d.Number, new XFont(Family, 11, XFontStyleEx.Bold), ink,
            new XRect(40, top + 16, inner, 14), XStringFormats.TopRight);

        top += 44;
        // The red annulment mark pushes everything below it down 14pt.
        if (d.Annulled)
        {
            g.DrawString("ANULADO: la compra se anuló", new XFont(Family, 11, XFontStyleEx.Bold),
                new XSolidBrush(XColor.FromArgb(0xB9, 0x1C, 0x1C)),
                new XRect(40, top - 4, inner, 14), XStringFormats.TopRight);
            top += 14;
        }
        // The voucher always cites the provision behind the withholding, chosen by the form.
        string legal = vat
            ? "Providencia Administrativa SNAT/2015/0049, artículo 7. Ley de IVA, artículo 11."
            : "Decreto 1808, Reglamento Parcial de la Ley de ISLR en materia de retenciones, artículo 24.";
        g.DrawString(legal, small, muted, new XPoint(40, top));
        top += 10;

        // Period and the two parties.
        g.DrawRectangle(new XSolidBrush(Band), 40, top, inner, 64);
        // The band is split into four equal columns of width `third`; the subject's cell spans two
        // of them.
        var third = inner / 4;
        void Cell(string label, string value, double x, double y, double w)
        {
            g.DrawString(label, small, muted, new XPoint(x, y));
            // Portion: keep the value between the label and the cell's right edge.
            var portion = string.IsNullOrWhiteSpace(value) ? "—" : value;
            // Shrinks to four characters at most, as in the certificate, measured against this
            // cell's own width.
            while (portion.Length > 4 && g.MeasureString(portion, bold).Width > w - 8)
                portion = portion[..^2] + "…";
            g.DrawString(portion, bold, ink, new XPoint(x, y + 12));
        }
        Cell("Fecha de emisión", d.IssuedOn.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), 50, top + 14, third);
        Cell("Periodo fiscal", d.Period, 50 + third, top + 14, third);
        Cell("Agente de retención", d.Agent, 50 + 2 * third, top + 14, third);
        Cell("RIF del agente", d.AgentTaxId, 50 + 3 * third, top + 14, third);
        Cell("Sujeto retenido", d.Supplier, 50, top + 44, third * 2);
        Cell("RIF del sujeto retenido", d.SupplierTaxId, 50 + 2 * third, top + 44, third);
        Cell("Dirección fiscal del agente", d.AgentAddress, 50 + 3 * third, top + 44, third);

        // The base table.
        top += 76;
        // The ISLR headings keep ten entries, with blanks where IVA has exempt and tax, so they
        // stay index-parallel to the ten widths. Those fractions sum to 1.00.
        string[] headers = vat
            ? ["Fecha factura", "N.º factura", "N.º control", "Alícuota", "Total con IVA",
               "Exento", "Base imponible", "IVA", "% retenido", "IVA retenido"]
            : ["Fecha factura", "N.º factura", "N.º control", "Concepto", "Monto pagado",
               "", "Base de retención", "", "% retención", "ISLR retenido"];
        // Concept wide, the exempt and tax columns blank on the ISLR side.
        var columns = new[] { .09, .10, .10, .17, .10, .08, .10, .08, .07, .11 };
        // Column headings sit on the solid band, so they are set in white.
        double[] widths = columns.Select(f => inner * f).ToArray();
        g.DrawRectangle(new XSolidBrush(Accent), 40, top, inner, 20);
        // Headings go through Row too, so an over-long heading is shortened like a value.
        Row(headers, bold, XBrushes.White, top + 5);

        top += 26;
        // The invoice date is the first column, so it is used whenever present.
        string? invoiceDate = d.InvoiceDate?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
        // Invoice date, number and control number repeat on every line. A zero total or exempt
        // prints blank instead of 0,00, while base and withheld always print.
        foreach (var line in d.Lines)
        {
            // The middle columns carry exempt value and tax for IVA; for ISLR
            // they are left blank.
            var cells = vat
                ? new[] { invoiceDate, d.Invoice, d.ControlNumber, line.Concept,
                          line.Total == 0 ? "" : Money(line.Total),
                          line.Exempt == 0 ? "" : Money(line.Exempt),
                          Money(line.Base), Money(line.Tax),
                          Percent(line.WithheldPercent), Money(line.Withheld) }
                : new[] { invoiceDate, d.Invoice, d.ControlNumber, line.Concept,
                          line.Total == 0 ? "" : Money(line.Total), "",
                          Money(line.Base), "",
                          Percent(line.RatePercent), Money(line.Withheld) };
            // The invoice date may be null; Row prints a null cell as empty.
            Row(cells!, regular, ink, top);
            top += 16;
            // A light rule separates the lines.
            g.DrawLine(new XPen(Rule, 0.4), 40, top - 3, width - 40, top - 3);
        }

        // Net withheld on the solid band, so it reads as the result of the table above.
        g.DrawRectangle(new XSolidBrush(Accent), 40 + inner * 0.7, top + 2, inner * 0.3, 24);
        g.DrawString(vat ? "TOTAL IVA RETENIDO" : "TOTAL ISLR RETENIDO", new XFont(Family, 9, XFontStyleEx.Bold), XBrushes.White,
            new XPoint(40 + inner * 0.7 + 8, top + 18));
        // The figure is d.Withheld, not a sum of the lines. It is right-aligned 8pt inside the
        // band's edge.
        g.DrawString(Money(d.Withheld), new XFont(Family, 11, XFontStyleEx.Bold), XBrushes.White,
            new XRect(40, top + 7, inner - 8, 14), XStringFormats.TopRight);
        top += 40;

        // Signatures, anchored to the page bottom.
        var bottom = top + 30;
        // The page is 612pt high, so the signatures sit at 532 unless the content ends lower.
        top = Math.Max(bottom, page.Height.Point - 80);
        g.DrawLine(new XPen(Ink, 0.6), 40, top, 260, top);
        g.DrawString("Firma y sello del agente de retención", small, muted, new XPoint(40, top + 11));
        // The receiver's line is 220pt long and ends at the right margin.
        g.DrawLine(new XPen(Ink, 0.6), width - 40 - 220, top, width - 40, top);
        g.DrawString("Recibido por el sujeto retenido (firma y fecha)", small, muted,
            new XPoint(width - 40 - 220, top + 11));
        // Legend: the voucher is issued in duplicate.
        new XTextFormatter(g).DrawString(
            "Este comprobante se emite por duplicado: original para el sujeto retenido y copia para el agente de retención.",
            small, muted, new XRect(40, top + 26, inner, 20), XStringFormats.TopLeft);

        using var sink = new MemoryStream();
        doc.Save(sink, closeStream: false);
        return sink.ToArray();
        
        // Every column is shortened to fit, not only the concept. The first four text columns are
        // left-aligned and the figures right-aligned.
        void Row(string[] cells, XFont font, XBrush brush, double y)
        {
            var x = 40.0;
            for (int i = 0; i < cells.Length; i++)
            {
                var portion = new XRect(x + 4, y, widths[i] - 8, 12);
                var text = cells[i] ?? "";
                while (text.Length > 4 && g.MeasureString(text, font).Width > portion.Width)
                    text = text[..^2] + "…";
                g.DrawString(text, font, brush, portion, i < 4 ? XStringFormats.TopLeft : XStringFormats.TopRight);
                x += widths[i];
            }
        }
    }
}
