/*
 * Draws each page of a ReportDocument as an 8-bit grayscale image at 8 dots per millimetre and
 * packs it into a one-bit raster for the thermal printer. Write paints the pages. DrawItem fills
 * the background, hands each element to the drawing method for its kind, and strokes the border
 * last. ToBits then turns every pixel darker than the threshold into a set bit. ToPrint wraps each
 * page image in a print line followed by a cut. Text widths come from ReportFonts in millimetres
 * and are scaled by Dots.
 */
using Lanverex.Contracts;
using QRCoder;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Lanverex.Reporting;

/// <summary>
/// Reporte → imágenes raster. Es "la impresora imprime imágenes": cada página se dibuja como mapa de
/// bits y se le mete a la térmica tal como viene, sin traducirla a comandos.
/// </summary>
public static class ReportRasterWriter
{
    /// <summary>Puntos de la térmica por milímetro.</summary>
    private const float Dots = 8f;

    /// <summary>Los DPI con los que se dibuja el texto.</summary>
    private const float Dpi = 203.2f;

    /// <summary>Umbral de luminancia: lo que quede más oscuro que esto se imprime.</summary>
    private const byte Threshold = 170;

    /// <summary>Una imagen por página, a <see cref="Dots"/> puntos por milímetro.</summary>
    public static IReadOnlyList<RasterImage> Write(ReportDocument document)
    {
        // An 80 mm page gives 640 dots, which is 80 bytes per row. The minimum of 8 dots keeps at
        // least one byte per row.
        int width = Math.Max(8, (int)Math.Round(document.PageWidth * Dots));
        int height = Math.Max(1, (int)Math.Round(document.PageHeight * Dots));
        var pages = new List<RasterImage>(document.Pages.Count);
        foreach (var page in document.Pages)
        {
            // The page starts white (255), above the threshold, so any area left unpainted prints
            // no dots.
            using var image = new Image<L8>(width, height, new L8(255));
            image.Mutate(ctx =>
            {
                // Items are painted in list order, so a later item covers an earlier one.
                foreach (var item in page.Items) DrawItem(ctx, item);
            });
            pages.Add(ToBits(image));
        }
        return pages;
    }

    public static PrintLine Line(RasterImage image) => new(PrintLineKind.Image, null, PrintAlign.Left, false, false, null, image);

    /// <summary>Las páginas como imágenes sueltas: sin avance entre ellas (cada página es su propio corte).</summary>
    public static PrintDocumentDto ToPrint(ReportDocument document, string title, bool openDrawer = false)
    {
        var lines = new List<PrintLine>();
        foreach (var page in Write(document))
        {
            lines.Add(Line(page));
            // A cut follows every page, including the last one.
            lines.Add(new PrintLine(PrintLineKind.Cut, null, PrintAlign.Left, false, false, null, null));
        }
        return new PrintDocumentDto(title, lines, openDrawer);
    }

    /// <summary>MSB primero, una fila de bytes por fila de puntos.</summary>
    private static RasterImage ToBits(Image<L8> image)
    {
        // Row width rounds up to whole bytes: 300 dots need 38 bytes, and the last 4 bits of each
        // row stay zero.
        int w = image.Width, h = image.Height, rowBytes = (w + 7) / 8;
        var bits = new byte[rowBytes * h];
        image.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = rows.GetRowSpan(y);
                // Pixel x goes to byte x/8 with the most significant bit first. For x = 10 that is
                // byte 1, mask 0x20.
                for (int x = 0; x < w; x++)
                    if (row[x].PackedValue < Threshold)
                        bits[y * rowBytes + x / 8] |= (byte)(0x80 >> x % 8);
            }
        });
        return new RasterImage(w, h, bits);
    }

    /// <summary>
    /// Converts millimetres to dots. A negative width or height becomes 0, so the later size checks
    /// skip fills, borders and content.
    /// </summary>
    private static RectangleF Rect(ReportDrawItem item) => new(
        (float)(item.X * Dots), (float)(item.Y * Dots),
        (float)(Math.Max(0, item.Element.Width) * Dots), (float)(Math.Max(0, item.Height) * Dots));

    /// <summary>
    /// Converts points to millimetres and then to dots: 0.5 pt gives about 1.41 dots. The minimum
    /// of 1 keeps hairlines visible.
    /// </summary>
    private static float Stroke(double points) => Math.Max(1f, (float)(points * 25.4 / 72 * Dots));

    private static void DrawItem(IImageProcessingContext ctx, ReportDrawItem item)
    {
        var el = item.Element;
        var rect = Rect(item);
        // A missing or unparsable colour falls back to black.
        var color = ParseColor(el.Color) ?? Color.Black;

        if (ParseColor(el.Background) is { } background && el.Kind != ReportElementKind.Line &&
            rect.Width > 0 && rect.Height > 0)
            ctx.Fill(background, rect);

        switch (el.Kind)
        {
            case ReportElementKind.Line:
            {
                float stroke = Stroke(el.BorderWidth <= 0 ? 0.5 : el.BorderWidth);
                // The longer side sets the direction, and the line runs through the middle of the
                // rectangle. A square gives a horizontal line.
                if (rect.Width >= rect.Height)
                    ctx.DrawLine(color, stroke, new PointF(rect.Left, rect.Top + rect.Height / 2),
                        new PointF(rect.Right, rect.Top + rect.Height / 2));
                else
                    ctx.DrawLine(color, stroke, new PointF(rect.Left + rect.Width / 2, rect.Top),
                        new PointF(rect.Left + rect.Width / 2, rect.Bottom));
                // Returning here means a line never gets the rectangular border drawn below.
                return;
            }

            case ReportElementKind.Image:
                // An item value, when present, takes precedence over the element's stored image
                // data.
                DrawImage(ctx, item.Value ?? el.ImageData, rect);
                break;

            case ReportElementKind.Barcode:
                DrawBarcode(ctx, item.Value, rect, color, el);
                break;

            case ReportElementKind.QrCode:
                DrawQr(ctx, item.Value, rect, color);
                break;

            case ReportElementKind.Box:
                break; // solo el trazo de abajo
            default:
                // Every other kind is drawn as text. A null value becomes empty, and DrawText then
                // draws nothing.
                DrawText(ctx, item.Value ?? "", el, rect, color);
                break;
        }

        // The border is stroked after the content, so it sits on top.
        if (el.BorderWidth > 0 && rect.Width > 0 && rect.Height > 0)
            ctx.Draw(color, Stroke(el.BorderWidth), rect);
    }

    private static void DrawText(IImageProcessingContext ctx, string text, ReportElement el, RectangleF rect, Color color)
    {
        if (text.Length == 0 || rect.Width <= 0 || rect.Height <= 0) return;
        var font = ReportFonts.Font(el);
        const float padding = 2.4f; // 0.3 mm por lado
        float maxWidth = Math.Max(1, rect.Width - 2 * padding);

        // The text is split only at newlines. Lines are not wrapped here, and in multi-line text a
        // line wider than the box is not shortened.
        var lines = text.Split('\n');
        float lineHeight = (float)(ReportFonts.LineHeightMm(el.FontSize) * Dots);
        float y;
        if (lines.Length == 1)
        {
            // A single line is cut to the longest prefix that fits. The width is converted back to
            // millimetres for Fit, which always keeps at least one character.
            if (ReportFonts.WidthMm(lines[0], el) * Dots > maxWidth)
                lines[0] = lines[0][..ReportFonts.Fit(lines[0], font, maxWidth / Dots)]; // sin WrapText: se corta solo lo que no cabe
            // A single line is centred vertically. Several lines start at the top.
            y = rect.Top + (rect.Height - lineHeight) / 2;
        }
        else
            y = rect.Top;

        foreach (var line in lines)
        {
            // Up to a quarter of a line may spill below the box. With a line height of 20 and a
            // bottom of 100, y = 84 is drawn (104 ≤ 105) but y = 86 stops the loop.
            if (y + lineHeight > rect.Bottom + lineHeight * 0.25f) break; // el renglón entero se queda fuera
            float width = (float)(ReportFonts.WidthMm(line, el) * Dots);
            // Centring ignores the padding; left and right alignment keep it.
            float x = el.Align switch
            {
                ReportTextAlign.Center => rect.Left + (rect.Width - width) / 2,
                ReportTextAlign.Right => rect.Right - padding - width,
                _ => rect.Left + padding,
            };
            // 203.2 DPI is 8 dots/mm × 25.4, so point sizes render at the same scale as the Dots
            // conversion.
            if (line.Length > 0) ctx.DrawText(new RichTextOptions(font) { Origin = new PointF(x, y), Dpi = Dpi }, line, color);
            y += lineHeight;
        }
    }

    private static void DrawImage(IImageProcessingContext ctx, string base64, RectangleF rect)
    {
        if (string.IsNullOrEmpty(base64) || rect.Width < 1 || rect.Height < 1) return;
        // The listed decode failures leave the area blank instead of failing the page. Other
        // exceptions still propagate.
        try
        {
            byte[] bytes = Convert.FromBase64String(base64);
            if (LogoImage.Size(bytes) is null) return;
            using var source = Image.Load<Rgba32>(bytes);
            // Scaling keeps the aspect ratio. A 400×200 source in a 320×240 box scales by 0.8 to
            // 320×160 and is centred with a 40-dot offset from the top.
            float scale = Math.Min(rect.Width / source.Width, rect.Height / source.Height);
            int w = Math.Max(1, (int)(source.Width * scale)), h = Math.Max(1, (int)(source.Height * scale));
            source.Mutate(p => p.Resize(w, h).BackgroundColor(Color.White)); // el alfa contra el blanco, no contra transparente (que se imprime negro)
            using var raster = source.CloneAs<L8>();
            ctx.DrawImage(raster, new Point((int)(rect.X + (rect.Width - w) / 2), (int)(rect.Y + (rect.Height - h) / 2)), 1f);
        }
        catch (Exception ex) when (ex is FormatException or ImageFormatException or NotSupportedException or ArgumentException or InvalidOperationException) { }
    }

    private static void DrawQr(IImageProcessingContext ctx, string value, RectangleF rect, Color color)
    {
        if (string.IsNullOrWhiteSpace(value) || rect.Width < 1 || rect.Height < 1) return;
        using var data = QRCodeGenerator.GenerateQrCode(value, QRCodeGenerator.ECCLevel.M);
        var matrix = data.ModuleMatrix;
        // Three modules are removed from each edge of the generated matrix before drawing.
        int quiet = 3;
        int modules = matrix.Count - quiet * 2;
        float side = Math.Min(rect.Width, rect.Height);
        // Each module is a whole number of dots: 25 modules in a 200-dot side give 8. When the
        // side is smaller than the module count, the code grows past the box.
        int module = Math.Max(1, (int)Math.Floor(side / modules));
        int whole = module * modules;
        int left = (int)(rect.X + (rect.Width - whole) / 2), top = (int)(rect.Y + (rect.Height - whole) / 2);
        for (int y = 0; y < modules; y++)
        {
            var row = matrix[y + quiet];
            for (int x = 0; x < modules; x++)
            {
                if (!row[x + quiet]) continue;
                // Consecutive dark modules in a row are merged into a single filled rectangle.
                int start = x;
                while (x + 1 < modules && row[x + 1 + quiet]) x++;
                ctx.Fill(color, new RectangleF(left + start * module, top + y * module, (x - start + 1) * module, module));
            }
        }
    }

    private static void DrawBarcode(IImageProcessingContext ctx, string value, RectangleF rect,
        Color color, ReportElement el)
    {
        if (string.IsNullOrWhiteSpace(value) || rect.Width < 1 || rect.Height < 1) return;
        string text = value.Trim();
        var modules = Code128.Encode(text);
        // 64 dots is 8 mm. Shorter barcodes get bars only.
        bool caption = rect.Height >= 64; // ~8 mm: con la legenda debajo; a menos, solo las barras
        // With FontSize 8, the caption cap is 8 × 1.3 × 25.4 / 72 × 8 ≈ 29.4 dots, unless 30% of
        // the height is smaller.
        float captionHeight = caption ? Math.Min(rect.Height * 0.3f, (float)(el.FontSize * 1.3 * 25.4 / 72 * Dots)) : 0;
        float bars = rect.Height - captionHeight;
        // Ten units of quiet zone per side enter the module width but not the centring. For a sum
        // of 90 in 440 dots: 110 units, 4 dots each, 360 dots of bars, starting 40 dots in.
        int units = modules.Sum() + 2 * 10;
        int moduleWidth = Math.Max(1, (int)Math.Floor(rect.Width / units));
        float x = rect.X + (rect.Width - (units - 2 * 10) * moduleWidth) / 2;
        for (int i = 0; i < modules.Count; i++)
        {
            int width = modules[i] * moduleWidth;
            // Even entries are treated as bars and odd entries as gaps.
            if (i % 2 == 0) ctx.Fill(color, new RectangleF((int)x, rect.Y, width, bars));
            x += width;
        }
        if (caption)
        {
            // El tamaño de la legenda, en puntos, a partir de su alto
            double size = Math.Clamp(captionHeight / Dots / 1.25 * 72 / 25.4, 4, 14);
            // A caption 29.4 dots tall gives 3.675 mm, divided by 1.25 is 2.94 mm, which is about
            // 8.3 pt.
            var style = new ReportElement { FontSize = size, Align = ReportTextAlign.Center };
            DrawText(ctx, text, style, new RectangleF(rect.X, rect.Y + bars, rect.Width, captionHeight), color);
        }
    }

    private static Color? ParseColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        string clean = hex.Trim().TrimStart('#');
        // The three-digit shorthand doubles each digit: "f0a" becomes "ff00aa".
        if (clean.Length == 3) clean = string.Concat(clean.Select(c => $"{c}{c}"));
        // Anything that is not six hex digits gives null, and the caller then uses its default.
        return clean.Length != 6 || !int.TryParse(clean, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out int value)
            ? null
            : Color.FromRgb((byte)(value >> 16 & 0xFF), (byte)(value >> 8 & 0xFF), (byte)(value & 0xFF));
    }
}
