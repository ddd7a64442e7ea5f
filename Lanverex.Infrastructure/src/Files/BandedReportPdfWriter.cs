/*
 * Converts a laid-out report into PDF bytes; its pages hold draw items positioned in millimetres.
 * Write creates one PDF page per report page at the document's page size and passes each item to
 * DrawItem. DrawItem fills the background, branches on the element kind to the text, image,
 * barcode or QR routine, and then strokes the border. Decoded images are shared across all pages
 * through one dictionary keyed by their Base64 data, and Write's finally block disposes them after
 * saving.
 */
using Lanverex.Application.Reporting;
using Lanverex.Contracts;
using Lanverex.Reporting;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;

namespace Lanverex.Infrastructure.Files;

/// <summary>Render de una <see cref="ReportDocument"/> a PDF vectorial con
/// PDFsharp: texto, figuras, códigos de barra (Code128, reutilizando <see cref="Code128"/>), QR e
/// imágenes.</summary>
internal sealed class BandedReportPdfWriter : IReportPdfWriter
{
    /// <summary>
    /// Points per millimetre (72 per inch over 25.4 mm per inch, about 2.835); every millimetre
    /// coordinate is multiplied by it before drawing.
    /// </summary>
    private const double PtPerMm = 72.0 / 25.4;
    private const string Family = "Arial";

    public byte[] Write(ReportDocument document)
    {
        using var pdf = new PdfDocument();
        pdf.Info.Creator = "Lanverex";
        // Owned by this call and kept across pages, so an image repeated on many pages is decoded
        // once; it can hold null entries for data that failed to decode, hence the
        // null-conditional dispose below.
        Dictionary<string, XImage> images = [];
        try
        {
            foreach (ReportPageOut page in document.Pages)
            {
                PdfPage pdfPage = pdf.AddPage();
                pdfPage.Width = XUnit.FromMillimeter(document.PageWidth);
                pdfPage.Height = XUnit.FromMillimeter(document.PageHeight);
                using XGraphics gfx = XGraphics.FromPdfPage(pdfPage);
                foreach (ReportDrawItem item in page.Items) DrawItem(gfx, item, images);
            }
            using MemoryStream ms = new();
            // closeStream: false leaves the MemoryStream open so ToArray can still read it.
            pdf.Save(ms, closeStream: false);
            return ms.ToArray();
        }
        finally
        {
            foreach (XImage? image in images.Values) image?.Dispose();
        }
    }

    /// <summary>
    /// Width comes from the element but height from the draw item, and negative sizes become zero
    /// so the drawing routines can skip empty rectangles; X = 10 mm becomes about 28.35 pt.
    /// </summary>
    private static XRect Rect(ReportDrawItem item) => new(
        item.X * PtPerMm, item.Y * PtPerMm, Math.Max(0, item.Element.Width) * PtPerMm, Math.Max(0, item.Height) * PtPerMm);

    private static void DrawItem(XGraphics gfx, ReportDrawItem item, Dictionary<string, XImage> images)
    {
        ReportElement el = item.Element;
        XRect rect = Rect(item);
        XColor color = ParseColor(el.Color) ?? XColors.Black;
        // The fill goes first so content draws over it; lines never get a fill because their
        // rectangle only frames the stroke.
        if (ParseColor(el.Background) is { } background && el.Kind != ReportElementKind.Line)
            gfx.DrawRectangle(new XSolidBrush(background), rect);

        switch (el.Kind)
        {
            case ReportElementKind.Line:
                // A border width of zero or less means a default 0.5 pt stroke, and nothing
                // thinner than 0.1 pt is used.
                XPen pen = new(color, Math.Max(0.1, el.BorderWidth <= 0 ? 0.5 : el.BorderWidth));
                // The line follows the longer side through the rectangle's centre: 50 x 0 gives a
                // horizontal line, 0 x 30 a vertical one, and equal sides count as horizontal.
                if (rect.Width >= rect.Height) gfx.DrawLine(pen, rect.Left, rect.Top + rect.Height / 2, rect.Right, rect.Top + rect.Height / 2);
                else gfx.DrawLine(pen, rect.Left + rect.Width / 2, rect.Top, rect.Left + rect.Width / 2, rect.Bottom);
                // Lines and boxes return early so the shared border step at the end does not
                // stroke them again.
                return;
            case ReportElementKind.Box:
                if (el.BorderWidth > 0) gfx.DrawRectangle(new XPen(color, el.BorderWidth), rect);
                return;
            case ReportElementKind.Image:
                // A value on the draw item takes precedence over the image data stored on the
                // element.
                DrawImage(gfx, item.Value ?? el.ImageData, rect, images);
                break;
            case ReportElementKind.Barcode:
                DrawBarcode(gfx, item.Value, rect, color, el);
                break;
            case ReportElementKind.QrCode:
                DrawQr(gfx, item.Value, rect, color);
                break;
            default:
                DrawText(gfx, item.Value ?? "", el, rect, color);
                break;
        }
        // Drawn last so the border sits on top of the image, code or text.
        if (el.BorderWidth > 0) gfx.DrawRectangle(new XPen(color, el.BorderWidth), rect);
    }

    private static XFont Font(ReportElement el, double? size = null)
    {
        XFontStyleEx style = (el.Bold, el.Italic) switch
        {
            (true, true) => XFontStyleEx.BoldItalic,
            (true, false) => XFontStyleEx.Bold,
            (false, true) => XFontStyleEx.Italic,
            _ => XFontStyleEx.Regular
        };
        // Falls back to the element's font size and keeps it between 4 and 72 points.
        return new XFont(Family, Math.Clamp(size ?? el.FontSize, 4, 72), style);
    }

    private static void DrawText(XGraphics gfx, string text, ReportElement el, XRect rect, XColor color)
    {
        if (text.Length == 0 || rect.Width <= 0 || rect.Height <= 0) return;
        XFont font = Font(el);
        XSolidBrush brush = new(color);
        // Inset 0.8 pt on each side so text stays off the border, keeping the full height.
        XRect inner = new(rect.X + 0.8, rect.Y, Math.Max(0, rect.Width - 1.6), rect.Height);
        // Clipping to the outer rectangle cuts off overflowing text; restoring the saved state at
        // the end keeps the clip from affecting later items on the page.
        XGraphicsState state = gfx.Save();
        gfx.IntersectClip(rect);
        if (text.Contains('\n'))
        {
            // Each line gets its own band of this height, converted from millimetres, and is
            // centred vertically inside it.
            double lineHeight = ReportFonts.LineHeightMm(el.FontSize) * PtPerMm;
            double y = inner.Y;
            foreach (var line in text.Split('\n'))
            {
                // Stops once a line would end more than a quarter line below the bottom, so the
                // last line may overhang and be clipped: with bottom 100 and line height 12, a
                // line at 91 is drawn but one at 92 is not.
                if (y + lineHeight > rect.Bottom + lineHeight * 0.25) break;
                XRect lineRect = new(inner.X, y, inner.Width, lineHeight);
                gfx.DrawString(line, font, brush, lineRect, el.Align switch
                {
                    ReportTextAlign.Center => XStringFormats.Center,
                    ReportTextAlign.Right => XStringFormats.CenterRight,
                    _ => XStringFormats.CenterLeft
                });
                y += lineHeight;
            }
        }
        else
        {
            XStringFormat format = el.Align switch
            {
                ReportTextAlign.Center => XStringFormats.Center,
                ReportTextAlign.Right => XStringFormats.CenterRight,
                _ => XStringFormats.CenterLeft
            };
            // A single line is centred vertically in the inset rectangle and placed horizontally
            // by Align.
            gfx.DrawString(text, font, brush, inner, format);
        }
        gfx.Restore(state);
    }

    private static void DrawImage(XGraphics gfx, string? data, XRect rect, Dictionary<string, XImage> images)
    {
        // Nothing is drawn or cached for empty data or a zero-size rectangle.
        if (string.IsNullOrEmpty(data) || rect.Width <= 0 || rect.Height <= 0) return;
        if (!images.TryGetValue(data, out XImage? image))
        {
            // The data is decoded from Base64 into an image stream; decode failures of the listed
            // types leave image null.
            try { image = XImage.FromStream(new MemoryStream(Convert.FromBase64String(data))); }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or NotSupportedException or ArgumentException) { image = null; }
            images[data] = image!; // también se cachea el fracaso para no reintentar
        }
        if (image is null) return;
        // One scale fits the image inside the rectangle while keeping its aspect ratio, and the
        // result is centred: a 200 x 100 pt image in a 100 x 100 rect scales by 0.5 to 100 x 50,
        // offset 25 pt down.
        double scale = Math.Min(rect.Width / image.PointWidth, rect.Height / image.PointHeight);
        double w = image.PointWidth * scale, h = image.PointHeight * scale;
        gfx.DrawImage(image, rect.X + (rect.Width - w) / 2, rect.Y + (rect.Height - h) / 2, w, h);
    }

    private static void DrawQr(XGraphics gfx, string? value, XRect rect, XColor color)
    {
        if (string.IsNullOrWhiteSpace(value) || rect.Width <= 0 || rect.Height <= 0) return;
        using QRCodeData data = QRCodeGenerator.GenerateQrCode(value, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        int size = modules.Count;
        // The symbol is a square on the shorter side, split evenly among the modules; x0 and y0
        // centre that square in the rectangle.
        double moduleSize = Math.Min(rect.Width, rect.Height) / size;
        double x0 = rect.X + (rect.Width - Math.Min(rect.Width, rect.Height)) / 2;
        double y0 = rect.Y + (rect.Height - Math.Min(rect.Width, rect.Height)) / 2;
        XSolidBrush brush = new(color);
        for (int row = 0; row < size; row++)
        {
            var bits = modules[row];
            for (int col = 0; col < size; col++)
            {
                if (!bits[col]) continue;
                // Consecutive dark modules in a row are merged into one rectangle; col stops on
                // the run's last module so the for loop resumes after it.
                int start = col;
                while (col + 1 < size && bits[col + 1]) col++;
                // The extra 0.01 pt overlaps neighbouring rectangles so viewers show no hairline
                // gaps between them.
                gfx.DrawRectangle(brush, x0 + start * moduleSize, y0 + row * moduleSize, (col - start + 1) * moduleSize + 0.01, moduleSize + 0.01);
            }
        }
    }

    private static void DrawBarcode(XGraphics gfx, string? value, XRect rect, XColor color, ReportElement el)
    {
        if (string.IsNullOrWhiteSpace(value) || rect.Width <= 0 || rect.Height <= 0) return;
        // The loop below reads these as module widths alternating bar and space, with even indexes
        // drawn as bars.
        IReadOnlyList<int> widths = Code128.Encode(value.Trim());
        // Readable text is added only when the rectangle is at least 8 mm (about 22.7 pt) tall.
        bool showText = rect.Height >= 8 * PtPerMm;
        // The text band is 30% of the height or 1.3 times the font size, whichever is smaller; the
        // bars take the rest.
        double textHeight = showText ? Math.Min(rect.Height * 0.3, el.FontSize * 1.3) : 0;
        double barHeight = rect.Height - textHeight;
        // Ten extra modules on each side form quiet zones: widths summing to 100 in a 120 pt
        // rectangle give 1 pt modules, with bars starting 10 pt in.
        int totalModules = widths.Sum() + 20;
        double module = rect.Width / totalModules;
        double x = rect.X + 10 * module;
        XSolidBrush brush = new(color);
        for (int i = 0; i < widths.Count; i++)
        {
            double w = widths[i] * module;
            if (i % 2 == 0) gfx.DrawRectangle(brush, x, rect.Y, w, barHeight);
            x += w;
        }
        if (showText)
        {
            // The font size follows the band height and is kept between 4 and 14 pt.
            XFont font = new(Family, Math.Clamp(textHeight / 1.25, 4, 14), XFontStyleEx.Regular);
            gfx.DrawString(value.Trim(), font, brush, new XRect(rect.X, rect.Y + barHeight, rect.Width, textHeight), XStringFormats.Center);
        }
    }

    /// <summary>
    /// Accepts six hex digits or the three-digit short form, with or without '#' ("#f0a" becomes
    /// "ff00aa"). Anything else returns null, so callers fall back to black text and skip the
    /// background fill.
    /// </summary>
    private static XColor? ParseColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        string h = hex.Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => $"{c}{c}"));
        // Red, green and blue are shifted out of the 24-bit value.
        return h.Length == 6 && int.TryParse(h, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out int v)
            ? XColor.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF)
            : null;
    }
}
