/*
 * Builds a single-page PDF ticket from a print document's lines. It lays out monospaced Courier
 * text, draws QR codes as filled squares and places images as XObjects on a sheet 58 or 80 mm wide
 * whose height grows with the content. Render walks the lines top-down and advances a y cursor
 * measured from the top edge. Each drawing operation is stored as a closure that receives the
 * final page height, because PDF coordinates start at the bottom and the height is only known once
 * every line is laid out. The file is then written as objects 1-6 (catalog, pages, page, content,
 * two fonts), then the images from object 7, followed by the xref table and trailer.
 */
using System.IO.Compression;
using System.Globalization;
using System.Text;
using Lanverex.Contracts;
using QRCoder;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Lanverex.Reporting;

/// <summary>
/// Ticket vectorial en PDF. El documento compartido ya esta rasterizado
/// a sus 32/48 columnas; aqui cada linea se convierte en texto real de
/// PDF (Courier, misma cuadricula) y cada imagen en un XObject. El
/// resultado se imprime nitido a cualquier tamanio y escala sin perder
/// fidelidad -- algo que el PDF a partir de PNG no puede ofrecer mas
/// alla de la resolucion a la que se creo el bitmap.
/// </summary>
public static class TicketPdf
{
    // Margen lateral de 3mm; el margen vertical simetrico de 4mm para no
    // quedar anclado al borde superior del papel (-034.1).
    private const float PointsPerMm = 72f / 25.4f;
    private const float SideMm = 3f;
    private const float TopMm = 4f;

    public static byte[] Render(PrintDocumentDto document, int paperWidthMm)
    {
        // Any width up to 58 becomes 58 and every other width becomes 80, giving 32 or 48 columns.
        var paper = paperWidthMm <= 58 ? 58 : 80;
        var chars = paper == 58 ? 32 : 48;
        var sheetWidth = paper * PointsPerMm;
        var side = SideMm * PointsPerMm;
        var usable = sheetWidth - side * 2;
        // A Courier glyph advances 0.6 em, so the columns fill the usable width exactly. For 58
        // mm: 164.41 pt sheet minus 2 × 8.5 pt = 147.4 pt, divided by 19.2 gives a font size of
        // about 7.68 pt and a line height of about 9.98 pt.
        var fontSize = usable / (chars * 0.6f);
        var lineHeight = fontSize * 1.3f;
        // The closures receive the page height and return content-stream operators, keeping the
        // layout independent of the final height.
        var ops = new List<Func<float, string>>();
        var images = new List<byte[]>();
        // y is the distance from the top edge, starting below the 4 mm top margin.
        var y = TopMm * PointsPerMm;
        var height = 0f;

        void Write(string text, bool bold, float size)
        {
            // The cursor is captured before it advances, so each closure keeps its own row. The
            // baseline lands at h - top - size.
            var top = y;
            var x = side;
            ops.Add(h => $"BT /{(bold ? "F2" : "F1")} {Num(size)} Tf {Num(x)} {Num(h - top - size)} Td ({Escape(text)}) Tj ET\n");
            y += size * 1.3f;
        }

        // Double size doubles the font and halves the columns (16 or 24), so wrapping and
        // centering use the wider grid.
        void Centered(string text, PrintAlign align, bool bold, bool big)
        {
            var size = big ? fontSize * 2 : fontSize;
            var width = big ? chars / 2 : chars;
            foreach (var row in text.Replace("\r", "").Split('\n'))
                foreach (var part in Wrap(row, width))
                    Write(Align(part, width, align), bold, size);
        }

        void AddImage(byte[] obj, float w, float h)
        {
            // Names run Im1, Im2… in the order images are added, which must match the /Im{i+1}
            // resource entries and the object numbers from 7 built later.
            var name = "Im" + (images.Count + 1);
            images.Add(obj);
            var top = y;
            var x = side + (usable - w) / 2;
            ops.Add(page => $"q {Num(w)} 0 0 {Num(h)} {Num(x)} {Num(page - top - h)} cm /{name} Do Q\n");
            y += h + lineHeight * 0.3f;
        }

        foreach (var line in document.Lines)
        {
            switch (line.Kind)
            {
                case PrintLineKind.Separator: Write(new string('-', chars), false, fontSize); break;
                case PrintLineKind.Feed: y += lineHeight; break;
                case PrintLineKind.Barcode: if (!string.IsNullOrEmpty(line.Text)) Centered("*" + line.Text + "*", PrintAlign.Center, false, false); break;
                case PrintLineKind.Columns:
                    var right = line.Right ?? "";
                    var left = line.Text ?? "";
                    // When the left text cannot fit before the right text, it goes on its own
                    // wrapped lines and the right text is printed alone, padded to the right edge.
                    // For example, with 32 columns and "12.50", cut is 27, so a 30-char left
                    // prints first and then 27 spaces plus "12.50". A right text longer than chars
                    // makes cut negative, and Math.Max keeps the padding at zero.
                    var cut = chars - right.Length;
                    if (left.Length >= cut)
                    {
                        foreach (var part in Wrap(left, chars)) Write(part, line.Bold, fontSize);
                        left = "";
                    }
                    Write(left.PadRight(Math.Max(0, cut)) + right, line.Bold, fontSize);
                    break;
                case PrintLineKind.QrCode:
                    if (!string.IsNullOrEmpty(line.Text))
                    {
                        using var data = QRCodeGenerator.GenerateQrCode(line.Text, QRCodeGenerator.ECCLevel.M);
                        var matrix = data.ModuleMatrix;
                        // The QR side is 32 mm on 58 mm paper and 40 mm on 80 mm paper, capped at
                        // the usable width. Cells come from dividing by the row count, which
                        // assumes a square matrix.
                        var modules = Math.Min(usable, (paper == 58 ? 32 : 40) * PointsPerMm);
                        var cell = modules / matrix.Count;
                        var top = y;
                        var x0 = side + (usable - modules) / 2;
                        ops.Add(page =>
                        {
                            // Each dark module becomes one rectangle subpath, and the single
                            // trailing "f" fills them all in black at once.
                            var s = new StringBuilder("0 g\n");
                            for (var r = 0; r < matrix.Count; r++)
                                for (var c = 0; c < matrix[r].Length; c++)
                                    if (matrix[r][c])
                                        s.Append(Num(x0 + c * cell)).Append(' ').Append(Num(page - top - (r + 1) * cell)).Append(' ').Append(Num(cell)).Append(' ').Append(Num(cell)).Append(" re\n");
                            return s.Append("f\n").ToString();
                        });
                        y += modules + lineHeight * 0.3f;
                    }
                    break;
                case PrintLineKind.Image:
                    if (line.Image is { Width: > 0, Height: > 0 } image)
                    {
                        // Pixels map at 8 per millimetre, capped at the usable width, with the
                        // height following the aspect ratio. A 384-px-wide image becomes 48 mm, or
                        // 136 pt.
                        var w = Math.Min(usable, image.Width / 8f * PointsPerMm);
                        AddImage(MaskImage(image), w, w * image.Height / image.Width);
                    }
                    break;
                case PrintLineKind.Logo:
                    if (line.Text is { } source && Logo(source) is { } logo)
                    {
                        // Logo scale is the smallest of three limits: 60% of the usable width, a
                        // height of 70.86614 pt (25 mm at PointsPerMm), and 2/3 pt per pixel.
                        var scale = Math.Min(Math.Min(usable * 0.6f / logo.Width, 70.86614f / logo.Height), 2f / 3f);
                        AddImage(logo.Object, logo.Width * scale, logo.Height * scale);
                    }
                    break;
                case PrintLineKind.Text: Centered(line.Text ?? "", line.Align, line.Bold, line.DoubleSize); break;
            }
        }
        // The page is at least 40 mm tall, with a 4 mm margin under the last line.
        height = Math.Max(40 * PointsPerMm, y + 4 * PointsPerMm);

        // Only now is the height known, so every closure runs in insertion order to produce the
        // content stream.
        var content = Latin1(string.Concat(ops.Select(op => op(height))));
        // Las fuentes van con codificacion WinAnsi explicita: sin ella PDF
        // asume la codificacion estandar de Latin y los caracteres de la
        // "franja intermedia" (deg, ½...) se imprimen desplazados. -034.3-
        var images_ = images.Count == 0 ? "" : " /XObject << " + string.Join(" ", images.Select((_, i) => $"/Im{i + 1} {7 + i} 0 R")) + " >>";
        // List position sets the object number (index + 1), and the fixed "N 0 R" references
        // depend on this order.
        var objects = new List<byte[]>
        {
            Latin1("<< /Type /Catalog /Pages 2 0 R >>"),
            Latin1("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Latin1($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Num(sheetWidth)} {Num(height)}] /Contents 4 0 R /Resources << /Font << /F1 5 0 R /F2 6 0 R >>{images_} >> >>"),
            Stream("", Deflate(content), "/Filter /FlateDecode"),
            Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"),
            Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>")
        };
        objects.AddRange(images);
        using var pdf = new MemoryStream();
        void Text(string s) => pdf.Write(Latin1(s));
        // Latin1 turns the second comment line into bytes above 127, which by PDF convention marks
        // the file as binary.
        Text("%PDF-1.4\n%âãÏÓ\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the "N 0 obj" header because the xref entry must point at
            // it.
            offsets.Add(pdf.Position);
            Text($"{i + 1} 0 obj\n");
            pdf.Write(objects[i]);
            Text("\nendobj\n");
        }
        var xref = pdf.Position;
        // Entry 0 is the free-list head with generation 65535. Every entry is 20 bytes: a 10-digit
        // offset, a 5-digit generation, a type letter, and space plus newline.
        Text($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) Text($"{offset:D10} 00000 n \n");
        Text($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        return pdf.ToArray();
    }

    /// <summary>
    /// BitImage manda 1 bit por pixel con bit 0 = negro; el esquema /DeviceGray
    /// con /Decode [1 0] expresa exactamente eso.
    /// </summary>
    private static byte[] MaskImage(RasterImage image) =>
        Stream($"/Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} /ColorSpace /DeviceGray /BitsPerComponent 1 /Decode [1 0] ", Deflate(image.Bits), "/Filter /FlateDecode");

    /// <summary>
    /// Los logos llegan embebidos como data URL base64,
    /// no referenciados por ruta ni URL: el ticket no tiene que poder
    /// volver a pedirle nada a nadie para verse igual. Se decodifica a
    /// RGB plano, con el alfa aplanado sobre blanco y un ancho maximo
    /// de 600 pixeles.
    /// </summary>
    private static LogoImage? Logo(string dataUrl)
    {
        var comma = dataUrl.IndexOf(',');
        // Anything without a "data:image/" prefix and a comma yields null, and the logo line is
        // skipped.
        if (!dataUrl.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0) return null;
        try
        {
            // Everything after the first comma is decoded as base64, with no check of the media
            // type or the ";base64" marker.
            var bytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(bytes);
            if (image.Width > 600)
                image.Mutate(x => x.Resize(600, Math.Max(1, image.Height * 600 / image.Width)));
            var rgb = new byte[image.Width * image.Height * 3];
            for (var row = 0; row < image.Height; row++)
                for (var col = 0; col < image.Width; col++)
                {
                    var pixel = image[col, row];
                    var off = (row * image.Width + col) * 3;
                    // Each channel is blended over white as (c·a + 255·(255 − a)) / 255. For
                    // example, R = 0 at A = 128 gives 127.
                    rgb[off] = (byte)((pixel.R * pixel.A + 255 * (255 - pixel.A)) / 255);
                    rgb[off + 1] = (byte)((pixel.G * pixel.A + 255 * (255 - pixel.A)) / 255);
                    rgb[off + 2] = (byte)((pixel.B * pixel.A + 255 * (255 - pixel.A)) / 255);
                }
            // Rows are written top to bottom at 3 bytes per pixel, matching DeviceRGB at 8 bits
            // per component.
            var obj = Stream($"/Type /XObject /Subtype /Image /Width {image.Width} /Height {image.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 ", Deflate(rgb), "/Filter /FlateDecode");
            return new LogoImage(image.Width, image.Height, obj);
        }
        catch (Exception ex) when (ex is FormatException or ImageFormatException or NotSupportedException or ArgumentException)
        {
            return null; // Imagen corrupta o formato no soportado -> el ticket se sigue imprimiendo sin logo.
        }
    }

    /// <summary>
    /// The dictionary text is concatenated directly with the filter, so callers end it with a
    /// space. /Length counts the compressed bytes.
    /// </summary>
    private static byte[] Stream(string dictionary, byte[] data, string filter)
    {
        var body = Latin1($"<< {dictionary}{filter} /Length {data.Length} >>\nstream\n");
        return body.Concat(data).Concat(Latin1("\nendstream")).ToArray();
    }

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // ZLibStream writes the zlib header and checksum that FlateDecode expects. leaveOpen keeps
        // output usable after disposal flushes the compressor.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true)) zlib.Write(data);
        return output.ToArray();
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        // Text is cut hard every width characters, not at word boundaries. An empty string still
        // yields one empty line.
        if (text.Length <= width) { yield return text; yield break; }
        for (var start = 0; start < text.Length; start += width)
            yield return text.Substring(start, Math.Min(width, text.Length - start));
    }

    private static string Align(string s, int width, PrintAlign align) => align switch
    {
        PrintAlign.Center => s.PadLeft((width + s.Length) / 2).PadRight(width),
        PrintAlign.Right => s.PadLeft(width),
        _ => s
    };

    /// <summary>
    /// Backslashes are escaped first so the ones added before parentheses are not doubled.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", "").Replace("\n", " ");
    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator in every operator, with at most two
    /// decimals.
    /// </summary>
    private static string Num(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    // WinAnsiEncoding code points 0x80-0x9F, in byte order.
    private const string WinAnsiHigh =
        "\u20AC\u0081\u201A\u0192\u201E\u2026\u2020\u2021\u02C6\u2030\u0160\u2039\u0152\u008D\u017D\u008F" +
        "\u0090\u2018\u2019\u201C\u201D\u2022\u2013\u2014\u02DC\u2122\u0161\u203A\u0153\u009D\u017E\u0178";

    /// <summary>Text in the bytes of the fonts' WinAnsiEncoding, which the ticket renderers share.</summary>
    public static byte[] Latin1(string s)
    {
        var chars = s.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            // Characters in the WinAnsi 0x80-0x9F block are moved to their byte positions, and
            // Encoding.Latin1 encodes the rest. Characters outside both sets get the encoder's
            // fallback.
            var k = WinAnsiHigh.IndexOf(chars[i]);
            if (k >= 0) chars[i] = (char)(0x80 + k);
        }
        return Encoding.Latin1.GetBytes(chars);
    }

    /// <summary>
    /// Width and Height are in pixels, and Object is the finished image XObject.
    /// </summary>
    private sealed record LogoImage(float Width, float Height, byte[] Object);
}
