/*
 * Renders a payroll payslip as a single-page Letter-size PDF (215.9 × 279.4 mm, 612 × 792 pt) and
 * returns its bytes. Render draws from top to bottom using one running y coordinate: header,
 * employee band, salary band, two concept columns, net banner, optional paid note, then footer and
 * signature lines. The Column helper draws one list of concepts from a given y and returns where
 * it ended, so Render can place the net banner under whichever column is taller. Content sits
 * inside a 42 pt margin, which leaves 528 pt of width, and amounts are formatted by Money using
 * the culture from CountryFormat.
 */
using Lanverex.Application.Payroll;
using Lanverex.Contracts;
using Lanverex.Infrastructure.Files;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Lanverex.Infrastructure.Payroll;

/// <summary>Recibo de pago de nómina en PDF. No es documento electrónico: representación interna.</summary>
internal sealed class PayslipPdfWriter : IPayslipRenderer
{
    private const string Family = "Arial";
    /// <summary>
    /// Read from CountryFormat on every access, so amounts follow whatever culture it reports at
    /// render time.
    /// </summary>
    private static System.Globalization.CultureInfo Culture => CountryFormat.Culture;

    private static readonly XColor Ink = XColor.FromArgb(30, 41, 59);
    private static readonly XColor Muted = XColor.FromArgb(100, 116, 139);
    private static readonly XColor Line = XColor.FromArgb(203, 213, 225);
    private static readonly XColor Band = XColor.FromArgb(241, 245, 249);
    private static readonly XColor Accent = XColor.FromArgb(30, 64, 175);

    /// <summary>
    /// Forces ReportExporter's static constructor to run, so its static initialization has finished
    /// before this class draws anything.
    /// </summary>
    static PayslipPdfWriter() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ReportExporter).TypeHandle);

    /// <summary>
    /// Whole-currency format: N0 rounds off the decimals and adds the culture's group separators
    /// after a literal dollar sign, so 1500000.6m becomes "$" followed by 1500001 grouped for that
    /// culture.
    /// </summary>
    private static string Money(decimal v) => "$" + v.ToString("N0", Culture);

    public byte[] Render(PayslipData d)
    {
        using var doc = new PdfDocument();
        doc.Info.Creator = "Lanverex";
        doc.Info.Title = d.Title + " " + d.Number;
        var page = doc.AddPage();
        page.Width = XUnit.FromMillimeter(215.9);
        page.Height = XUnit.FromMillimeter(279.4);
        using var g = XGraphics.FromPdfPage(page);
        double w = page.Width.Point;
        var reg = new XFont(Family, 9);
        var small = new XFont(Family, 7.5);
        var bold = new XFont(Family, 9, XFontStyleEx.Bold);
        var big = new XFont(Family, 15, XFontStyleEx.Bold);

        // Running vertical position in points, starting at the 42 pt top margin; each block draws
        // relative to it and then advances it.
        double y = 42;

        // Encabezado: negocio + título del documento.
        g.DrawString(d.Business, big, new XSolidBrush(Ink), new XPoint(42, y + 14));
        // Only a non-blank tax id and address are joined, with a middle dot between them; when
        // both are blank the string is empty and the second header line is skipped.
        var lineas = string.Join(" · ", new[] { d.TaxId, d.Address }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (lineas.Length > 0) g.DrawString(lineas, reg, new XSolidBrush(Muted), new XPoint(42, y + 28));
        g.DrawString(d.Title, bold, new XSolidBrush(Accent),
            new XRect(42, y + 4, w - 84, 14), XStringFormats.TopRight);
        g.DrawString(d.Number + " · " + d.Period, reg, new XSolidBrush(Muted),
            new XRect(42, y + 19, w - 84, 12), XStringFormats.TopRight);
        y += 42;
        g.DrawLine(new XPen(Line, 0.8), 42, y, w - 42, y);
        y += 10;

        // Datos del empleado.
        g.DrawRectangle(new XSolidBrush(Band), 42, y, w - 84, 46);
        // A quarter of the 528 pt content width, which is 132 pt. The three cells start at 52, 316
        // (52 + 264) and 448 (52 + 396), so the employee cell gets half the band and the other two
        // a quarter each.
        double mitad = (w - 84) / 4;
        Cell("Empleado", d.Employee, 52, y + 14);
        Cell("Documento", d.Document, 52 + mitad * 2, y + 14);
        Cell("Cargo", d.Position, 52 + mitad * 3, y + 14);
        y += 50;
        g.DrawRectangle(new XSolidBrush(Band), 42, y, w - 84, 30);
        g.DrawString("Salario: " + Money(d.Salary), reg, new XSolidBrush(Ink), new XPoint(52, y + 19));
        g.DrawString($"Días: {d.Days}", reg, new XSolidBrush(Ink), new XPoint(52 + mitad * 2, y + 19));
        g.DrawString("Pago: " + d.PayMethod, reg, new XSolidBrush(Ink), new XPoint(52 + mitad * 3, y + 19));
        y += 44;

        // Conceptos en dos columnas.
        double col = (w - 84 - 16) / 2;
        // Both columns start at this y. With w = 612, each column is (528 − 16) / 2 = 256 pt wide,
        // and the deductions column starts at 42 + 256 + 16 = 314.
        double y0 = y;
        // Concepts are split by IsDeduction, but the printed totals are d.Earnings and
        // d.Deductions as supplied, not sums of the drawn rows.
        double y1 = Column(g, "Devengado", d.Concepts.Where(c => !c.IsDeduction).ToList(), d.Earnings,
            "Total devengado", 42, y0, col, reg, small, bold);
        double y2 = Column(g, "Deducciones", d.Concepts.Where(c => c.IsDeduction).ToList(), d.Deductions,
            "Total deducciones", 42 + col + 16, y0, col, reg, small, bold);
        // The net banner starts 16 pt below the taller of the two columns.
        y = Math.Max(y1, y2) + 16;

        // Neto.
        g.DrawRectangle(new XSolidBrush(Accent), 42, y, w - 84, 34);
        g.DrawString("NETO A PAGAR", new XFont(Family, 11, XFontStyleEx.Bold), XBrushes.White, new XPoint(54, y + 22));
        g.DrawString(Money(d.Net), new XFont(Family, 14, XFontStyleEx.Bold), XBrushes.White,
            new XRect(42, y + 8, w - 84 - 12, 20), XStringFormats.TopRight);
        y += 46;

        // Only a null PaidText skips this line; an empty string still takes up 14 pt.
        if (d.PaidText != null)
        {
            g.DrawString(d.PaidText, reg, new XSolidBrush(Muted), new XPoint(42, y));
            y += 14;
        }

        // Pie y firmas. El pie va al final de la página; las firmas siguen inmediatamente.
        y = Math.Max(y + 40, page.Height.Point - 130);
        g.DrawString(d.Footer, reg, new XSolidBrush(Ink),
            new XRect(42, y, w - 84, 14), XStringFormats.TopLeft);
        y += 52;
        g.DrawLine(new XPen(Ink, 0.6), 42, y, 242, y);
        // Two 200 pt signature lines: one starts at the left margin (42 to 242) and one ends at
        // the right margin (370 to 570 on a 612 pt page).
        g.DrawLine(new XPen(Ink, 0.6), w - 42 - 200, y, w - 42, y);
        g.DrawString("Firma del empleado", small, new XSolidBrush(Muted), new XPoint(42, y + 11));
        g.DrawString("Firma del empleador", small, new XSolidBrush(Muted), new XPoint(w - 42 - 200, y + 11));

        using var stream = new MemoryStream();
        doc.Save(stream);
        return stream.ToArray();

        // Local function that uses g and the fonts from Render. It draws a small muted label with
        // the bold value 12 pt below it, and a null value is drawn as an em dash.
        void Cell(string label, string value, double x, double top)
        {
            g.DrawString(label, small, new XSolidBrush(Muted), new XPoint(x, top));
            g.DrawString(value ?? "—", bold, new XSolidBrush(Ink), new XPoint(x, top + 12));
        }
    }

    /// <summary>Columna de conceptos; devuelve la ordenada Y final.</summary>
    private static double Column(XGraphics g, string heading, IReadOnlyList<PayrollConceptDto> rows,
        decimal total, string totalLabel, double x, double y, double width, XFont reg, XFont small, XFont bold)
    {
        g.DrawString(heading.ToUpperInvariant(), bold, new XSolidBrush(Accent), new XPoint(x, y + 10));
        y += 16;
        g.DrawLine(new XPen(Line, 0.6), x, y, x + width, y);
        y += 4;
        // An empty list still gets a placeholder row, so the column has some height before its
        // total.
        if (rows.Count == 0)
        {
            g.DrawString("Sin conceptos", small, new XSolidBrush(Muted), new XPoint(x, y + 10));
            y += 16;
        }
        foreach (var c in rows)
        {
            g.DrawString(c.Name, reg, new XSolidBrush(Ink), new XPoint(x, y + 10));
            g.DrawString(Money(c.Amount), reg, new XSolidBrush(Ink),
                new XRect(x, y + 1, width, 12), XStringFormats.TopRight);
            // Each row takes 13 pt plus 3 pt of spacing, or 27 pt when a detail line follows.
            y += 13;
            if (!string.IsNullOrWhiteSpace(c.Detail))
            {
                // Details longer than 58 characters are cut to their first 57 plus an ellipsis, 58
                // in all; a detail of exactly 58 characters is kept whole.
                var d = c.Detail.Length > 58 ? c.Detail[..57] + "…" : c.Detail;
                g.DrawString(d, small, new XSolidBrush(Muted), new XPoint(x, y + 8));
                y += 11;
            }
            y += 3;
        }
        g.DrawLine(new XPen(Line, 0.6), x, y, x + width, y);
        y += 4;
        g.DrawString(totalLabel, bold, new XSolidBrush(Ink), new XPoint(x, y + 10));
        g.DrawString(Money(total), bold, new XSolidBrush(Ink),
            new XRect(x, y + 1, width, 12), XStringFormats.TopRight);
        // Returns the y just below the total row; Render compares this value for both columns.
        return y + 14;
    }
}
