/*
 * Produces two PDFs. Labels adds one page per copy of each item at the label's size, stacking the
 * wrapped name, an optional price and a barcode. ShelfTags places tags six to a letter-size page
 * in a dashed 2 x 3 grid, with name, price, optional per-unit text and a barcode. Both draw codes
 * through DrawBarcode and return bytes through Save.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Reporting;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace Lanverex.Infrastructure.Files;

/// <summary>Etiquetas y habladores en PDF (PDFsharp): el código va con el mismo generador
/// Code128 del resto de los reportes, para que lo que se imprime escanee igual que un artículo
/// escaneado en caja.</summary>
internal sealed class LabelPdfWriter : ILabelPdfWriter
{
    /// <summary>
    /// Points per millimetre, about 2.835.
    /// </summary>
    private const double PtPerMm = 72.0 / 25.4;
    private const string Family = "Arial";

    public byte[] Labels(IReadOnlyList<LabelPdfItem> items, int widthMm, int heightMm)
    {
        using var pdf = new PdfDocument();
        pdf.Info.Creator = "Lanverex";
        pdf.Info.Title = "Etiquetas";
        double width = widthMm * PtPerMm;
        double height = heightMm * PtPerMm;
        double margin = 2 * PtPerMm;
        foreach (var item in items)
        {
            for (int copy = 0; copy < item.Copies; copy++)
            {
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(width);
                page.Height = XUnit.FromPoint(height);
                using XGraphics gfx = XGraphics.FromPdfPage(page);
                // The name font is 12% of the label height, kept between 5 and 11 pt; its box fits
                // about two lines, and XTextFormatter wraps within it.
                XFont nameFont = new(Family, Math.Clamp(height * 0.12, 5, 11));
                XRect nameRect = new(margin, margin * 0.75, width - 2 * margin, nameFont.Size * 2.3);
                new XTextFormatter(gfx).DrawString(item.Name, nameFont, XBrushes.Black, nameRect, XStringFormats.TopLeft);

                double y = nameRect.Bottom;
                if (item.Price is { } price)
                {
                    XFont priceFont = new(Family, Math.Clamp(height * 0.2, 7, 22), XFontStyleEx.Bold);
                    gfx.DrawString(price, priceFont, XBrushes.Black, new XRect(margin, y, width - 2 * margin, priceFont.Size * 1.2), XStringFormats.TopLeft);
                    y += priceFont.Size * 1.2;
                }
                // Bars start at 55% of the label height, or just below the text if that reaches
                // further: a 30 mm label (about 85 pt) starts them near 46.8 pt.
                double barTop = Math.Max(y + 1, height * 0.55);
                DrawBarcode(gfx, item.Barcode, new XRect(margin, barTop, width - 2 * margin, height - barTop - margin * 0.5));
            }
        }
        // With no items, or zero copies everywhere, the PDF still gets one blank page.
        if (pdf.PageCount == 0) pdf.AddPage();
        return Save(pdf);
    }

    public byte[] ShelfTags(IReadOnlyList<ShelfTagDto> tags, Func<decimal, string> money)
    {
        using var pdf = new PdfDocument();
        pdf.Info.Creator = "Lanverex";
        pdf.Info.Title = "Habladores";
        // Letter size, 612 x 792 pt, with 10 mm margins.
        const double pageW = 8.5 * 72, pageH = 11 * 72, marginPt = 10 * PtPerMm;
        const int columns = 2, rows = 3;
        double availW = pageW - 2 * marginPt, availH = pageH - 2 * marginPt;
        double cellW = availW / columns, cellH = availH / rows;
        XPen gridPen = new(XColors.Gray, 0.5) { DashStyle = XDashStyle.Dash };
        // Each pass is one page of up to six tags; Math.Max makes an empty list still produce one
        // blank page.
        for (int start = 0; start < Math.Max(tags.Count, 1); start += columns * rows)
        {
            PdfPage page = pdf.AddPage();
            page.Width = XUnit.FromPoint(pageW);
            page.Height = XUnit.FromPoint(pageH);
            using XGraphics gfx = XGraphics.FromPdfPage(page);
            foreach (var (tag, i) in tags.Skip(start).Take(columns * rows).Select((t, i) => (t, i)))
            {
                // i counts within the page: i % 2 gives the column and i / 2 the row, so the
                // fourth tag (i = 3) lands in column 1, row 1.
                double cx = marginPt + (i % columns) * cellW, cy = marginPt + (i / columns) * cellH;
                XRect cell = new(cx, cy, cellW, cellH);
                gfx.DrawRectangle(gridPen, cell);
                double pad = 6 * PtPerMm;
                XRect inner = new(cell.X + pad, cell.Y + pad, cell.Width - 2 * pad, cell.Height - 2 * pad);
                XFont nameFont = new(Family, 15, XFontStyleEx.Bold);
                new XTextFormatter(gfx) { Alignment = XParagraphAlignment.Center }
                    .DrawString(tag.Name, nameFont, XBrushes.Black, new XRect(inner.X, inner.Y, inner.Width, 40), XStringFormats.TopLeft);
                XFont priceFont = new(Family, 44, XFontStyleEx.Bold);
                // Measured from the inner top: name band 0 to 40 pt, price band 42 to 102 pt,
                // per-unit line from 104 pt.
                gfx.DrawString(money(tag.Price), priceFont, XBrushes.Black, new XRect(inner.X, inner.Y + 42, inner.Width, 60), XStringFormats.Center);
                double sub = inner.Y + 104;
                if (tag.PricePerUnitLabel is { } per)
                {
                    gfx.DrawString(per, new XFont(Family, 12), XBrushes.DimGray, new XRect(inner.X, sub, inner.Width, 16), XStringFormats.Center);
                    sub += 18;
                }
                // Code is used when there is no barcode; the barcode is 60% wide, centred, 40 pt
                // tall, and sits at the cell's bottom unless the text above reaches lower.
                DrawBarcode(gfx, tag.Barcode ?? tag.Code, new XRect(inner.X + inner.Width * 0.2, Math.Max(sub + 4, inner.Bottom - 42), inner.Width * 0.6, 40));
            }
        }
        return Save(pdf);
    }

    private static byte[] Save(PdfDocument pdf)
    {
        using MemoryStream ms = new();
        // The stream stays open so ToArray can read it.
        pdf.Save(ms, closeStream: false);
        return ms.ToArray();
    }

    private static void DrawBarcode(XGraphics gfx, string? value, XRect rect)
    {
        if (string.IsNullOrWhiteSpace(value) || rect.Width <= 0 || rect.Height <= 0) return;
        IReadOnlyList<int> widths = Code128.Encode(value.Trim());
        // Text shows under the bars only when the rectangle is at least 6 mm tall, taking 30% of
        // the height up to 10 pt.
        double textHeight = rect.Height >= 6 * PtPerMm ? Math.Min(rect.Height * 0.3, 10) : 0;
        double barHeight = rect.Height - textHeight;
        // Ten modules of quiet zone on each side.
        int totalModules = widths.Sum() + 20;
        double module = rect.Width / totalModules;
        double x = rect.X + 10 * module;
        for (int i = 0; i < widths.Count; i++)
        {
            double w = widths[i] * module;
            if (i % 2 == 0) gfx.DrawRectangle(XBrushes.Black, x, rect.Y, w, barHeight);
            x += w;
        }
        if (textHeight > 0)
        {
            // The font follows the band height, kept between 4 and 9 pt.
            XFont font = new(Family, Math.Clamp(textHeight / 1.25, 4, 9));
            gfx.DrawString(value.Trim(), font, XBrushes.Black, new XRect(rect.X, rect.Y + barHeight, rect.Width, textHeight), XStringFormats.Center);
        }
    }
}
