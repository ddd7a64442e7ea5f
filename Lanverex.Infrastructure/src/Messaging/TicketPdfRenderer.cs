/*
 * Turns a print document into PDF bytes in one of two ways. If any line carries a non-null image,
 * each image line with a positive size becomes its own page through PdfSharp. Otherwise a single
 * page of Courier text is written byte by byte. In the text path the logo is sized first so Layout
 * can reserve blank rows for it, and the page height follows from the row count. The content
 * stream then draws the logo over those rows and writes one text line per row, and an xref table
 * indexes the objects by their byte offsets.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Lanverex.Infrastructure.Messaging;

/// <summary>
/// Fixed-pitch monospace PDF: one text line per ticket line, Courier at 8pt so the natural
/// column width matches the ticket's character width. Built by hand against base-14 fonts
/// (WinAnsiEncoding), so nothing is embedded. Lines wider than the width are broken at the
/// width; PDF string delimiters are escaped.
/// </summary>
internal sealed class TicketPdfRenderer : IDocumentRenderer
{
    private const float FontSize = 8f;
    /// <summary>
    /// Used both as the T* leading and as the row unit for the logo, so changing it also changes
    /// the page height and how many rows a logo reserves.
    /// </summary>
    private const float LineHeight = 10.5f;
    private const float Margin = 10f;

    public byte[] RenderPdf(PrintDocumentDto document, int charsPerLine)
    {
        if (document.Lines.Any(l => l.Kind == PrintLineKind.Image && l.Image != null)) return ImagePdf(document);

        // Courier glyphs advance 0.6 em, so each character takes 4.8pt; for 48 characters that is
        // 230.4 + 20 = 250.4pt wide.
        var pageWidth = charsPerLine * FontSize * 0.6f + Margin * 2;
        var logoLine = document.Lines.FirstOrDefault(l => l.Kind == PrintLineKind.Logo);
        // The logo is limited to the text column width here, and PdfLogo.From narrows that further
        // to 60%.
        var logoMm = logoLine is { Text.Length: > 0 } ? PdfLogo.From(logoLine.Text, pageWidth - Margin * 2) : null;
        // A logo 34.56pt tall needs ceil(34.56 / 10.5) = 4 rows.
        var logoRows = logoMm == null ? 0 : (int)Math.Ceiling(logoMm.Height / LineHeight);
        var lines = Layout(document, charsPerLine, logoRows, out var logoAt);
        // Short tickets still get a page at least 200pt tall.
        var pageHeight = Math.Max(200, lines.Count * LineHeight + Margin * 2);

        var content = new StringBuilder();
        if (logoMm != null)
        {
            // Row 0 is the top of the page; PDF's origin is the bottom-left. Centered on the paper.
            var y = pageHeight - Margin - logoAt * LineHeight;
            // The cm matrix scales the image's unit square to the logo size and moves it;
            // subtracting the height puts the image's top edge at the reserved row.
            content.Append("q ").Append(Num(logoMm.Width)).Append(" 0 0 ").Append(Num(logoMm.Height)).Append(' ')
                .Append(Num((pageWidth - logoMm.Width) / 2)).Append(' ').Append(Num(y - logoMm.Height))
                .Append(" cm /Im1 Do Q\n");
        }
        content.Append("BT /F1 ").Append(Num(FontSize)).Append(" Tf ").Append(Num(LineHeight)).Append(" TL ");
        // The first baseline sits one font size below the top margin, and each later T* moves down
        // by TL.
        content.Append(Num(Margin)).Append(' ').Append(Num(pageHeight - Margin - FontSize)).Append(" Td\n");
        foreach (var (text, bold) in lines)
        {
            // The font is set on every line so a bold line does not carry over into the next one.
            content.Append(bold ? "/F2 " : "/F1 ").Append(Num(FontSize)).Append(" Tf ");
            content.Append('(').Append(Escape(text)).Append(") Tj T*\n");
        }
        content.Append("ET");

        var stream = Latin1(content.ToString());
        // Object numbers are list position plus one, which the fixed references 2 0 R to 7 0 R
        // depend on, so reordering this list breaks the file.
        var objects = new List<byte[]>
        {
            Latin1("<< /Type /Catalog /Pages 2 0 R >>"),
            Latin1("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Latin1($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Num(pageWidth)} {Num(pageHeight)}] " +
                   $"/Contents 4 0 R /Resources << /Font << /F1 5 0 R /F2 6 0 R >>" +
                   (logoMm == null ? "" : " /XObject << /Im1 7 0 R >>") + " >> >>"),
            Latin1($"<< /Length {stream.Length} >>\nstream\n").Concat(stream).Concat(Latin1("\nendstream")).ToArray(),
            Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"),
            Latin1("<< /Type /Font /Subtype /Type1 /BaseFont /Courier-Bold /Encoding /WinAnsiEncoding >>"),
        };
        // Appended last so that it becomes object 7, matching /Im1 7 0 R on the page.
        if (logoMm != null)
            objects.Add(Latin1($"<< /Type /XObject /Subtype /Image /Width {logoMm.PixelWidth} /Height {logoMm.PixelHeight} " +
                               $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {logoMm.Data.Length} >>\nstream\n")
                .Concat(logoMm.Data).Concat(Latin1("\nendstream")).ToArray());

        using var ms = new MemoryStream();
        void Write(string s) { var b = Latin1(s); ms.Write(b); }
        // The second comment line holds high bytes that mark the file as binary.
        Write("%PDF-1.4\n%âãÏÓ\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            // Each offset is taken before the object header, since the xref table points at the "n
            // 0 obj" line.
            offsets.Add(ms.Position);
            Write($"{i + 1} 0 obj\n");
            ms.Write(objects[i]);
            Write("\nendobj\n");
        }
        var xref = ms.Position;
        // Entry 0 is the free-list head that the xref format requires; every entry line is exactly
        // 20 bytes.
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) Write($"{o:D10} 00000 n \n");
        Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        return ms.ToArray();
    }

    // One page per Image line, sized to the raster at 8 dots per millimetre.
    private static byte[] ImagePdf(PrintDocumentDto document)
    {
        using var doc = new PdfDocument();
        foreach (var line in document.Lines)
        {
            if (line.Kind != PrintLineKind.Image) continue;
            if (line.Image is not { Width: > 0, Height: > 0 } img) continue;
            var page = doc.AddPage();
            page.Width = XUnit.FromMillimeter(img.Width / 8.0);
            page.Height = XUnit.FromMillimeter(img.Height / 8.0);
            using var gfx = XGraphics.FromPdfPage(page);
            using var ms = new MemoryStream(img.ToPng());
            using var xi = XImage.FromStream(ms);
            gfx.DrawImage(xi, 0, 0, page.Width.Point, page.Height.Point);
        }
        using var ms2 = new MemoryStream();
        doc.Save(ms2);
        return ms2.ToArray();
    }

    // One entry per line: text plus a bold flag. Longer lines wrap; a pair whose left side
    // doesn't fit gets that side on its own, truncated line.
    private static List<(string Text, bool Bold)> Layout(PrintDocumentDto doc, int width, int logoRows, out int logoAt)
    {
        var all = new List<(string Text, bool Bold)>();
        logoAt = -1;
        foreach (var line in doc.Lines)
        {
            switch (line.Kind)
            {
                // The first logo reserves blank rows; the image itself is drawn over them separately.
                case PrintLineKind.Logo:
                    if (logoRows > 0 && logoAt < 0)
                    {
                        logoAt = all.Count;
                        for (var i = 0; i < logoRows; i++) all.Add(("", false));
                    }
                    break;
                case PrintLineKind.Separator:
                    all.Add((new string('-', width), false));
                    break;
                case PrintLineKind.Spacer:
                    all.Add(("", false));
                    break;
                case PrintLineKind.Pair:
                    var right = line.Right ?? "";
                    var text = line.Text ?? "";
                    // With width 32 and right "12.50", leftCol is 27, so a left text of 27 or more
                    // characters moves to its own truncated row and the amount follows at the far
                    // right of the next row.
                    var leftCol = width - right.Length;
                    if (text.Length >= leftCol)
                    {
                        all.Add((Truncate(text, width), line.Bold));
                        text = "";
                    }
                    // If right is longer than the width, leftCol is negative, and Math.Max keeps
                    // PadRight from throwing.
                    all.Add((text.PadRight(Math.Max(0, leftCol)) + right, line.Bold));
                    break;
                case PrintLineKind.QrCode:
                    break;
                case PrintLineKind.Cut:
                    break;
                case PrintLineKind.Image:
                    break;
                default:
                    foreach (var part in Wrap(line.Text ?? "", width))
                        all.Add((Align(part, width, line.Align), line.Bold));
                    break;
            }
        }
        return all;
    }

    /// <summary>
    /// Breaks at exactly width characters, not at words: 70 characters at width 32 give 32, 32 and
    /// 6.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int width)
    {
        if (text.Length <= width) { yield return text; yield break; }
        for (var i = 0; i < text.Length; i += width) yield return text.Substring(i, Math.Min(width, text.Length - i));
    }

    /// <summary>
    /// Centering "TOTAL" at width 32 pads it to 18 on the left (13 spaces) and then to 32 on the
    /// right. Left alignment returns the text unpadded.
    /// </summary>
    private static string Align(string s, int width, PrintAlign align) => align switch
    {
        PrintAlign.Center => s.PadLeft((width + s.Length) / 2).PadRight(width),
        PrintAlign.Right => s.PadLeft(width),
        _ => s,
    };

    private static string Truncate(string s, int n) => s.Length > n ? s[..n] : s;
    /// <summary>
    /// Backslashes are escaped first so the backslashes added for parentheses are not doubled.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
    /// <summary>
    /// The invariant culture keeps '.' as the decimal point, and at most two decimals are written.
    /// </summary>
    private static string Num(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    private static byte[] Latin1(string s) => Lanverex.Reporting.TicketPdf.Latin1(s);
}

// A logo at rest on the paper: its size in points + the pixels it was drawn with.
internal sealed record PdfLogo(int PixelWidth, int PixelHeight, float Width, float Height, byte[] Data)
{
    /// <summary>
    /// In points.
    /// </summary>
    private const float MaxHeight = 70;

    /// Decodes an image data URL into 8-bit RGB; `null` if it isn't decodable, so the ticket goes out without the logo.
    public static PdfLogo? From(string dataUrl, float maxWidth)
    {
        // The data URL must start with "data:image/" and contain a comma, and everything after the
        // first comma is read as base64.
        var comma = dataUrl.IndexOf(',');
        if (!dataUrl.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0) return null;
        try
        {
            using var img = Image.Load<Rgba32>(Convert.FromBase64String(dataUrl[(comma + 1)..]));
            // At most 60% of the paper's width and MaxHeight tall; never enlarged.
            var scale = Math.Min(Math.Min(maxWidth * 0.6f / img.Width, MaxHeight / img.Height), 1f);
            var width = img.Width * scale;
            var height = img.Height * scale;
            // In that example pw = min(400, round(276.48)) = 276 and ph = round(100·276/400) = 69,
            // and the resize runs only when pw differs from the source width.
            var pw = Math.Max(1, Math.Min(img.Width, (int)Math.Round(width * 2))); // 2 px per point
            var ph = Math.Max(1, (int)Math.Round(img.Height * (double)pw / img.Width));
            if (pw != img.Width) img.Mutate(x => x.Resize(pw, ph));
            using var ms = new MemoryStream();
            using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
            {
                // Rows are packed RGB with no predictor byte, matching the bare FlateDecode and
                // BitsPerComponent 8 declared in the image dictionary.
                var row = new byte[pw * 3];
                for (var y = 0; y < ph; y++)
                {
                    for (var x = 0; x < pw; x++)
                    {
                        var p = img[x, y]; // PDF has no alpha in flate streams — over white
                        // Blends over white: A = 0 gives 255 and A = 255 keeps the channel.
                        row[x * 3] = (byte)((p.R * p.A + 255 * (255 - p.A)) / 255);
                        row[x * 3 + 1] = (byte)((p.G * p.A + 255 * (255 - p.A)) / 255);
                        row[x * 3 + 2] = (byte)((p.B * p.A + 255 * (255 - p.A)) / 255);
                    }
                    z.Write(row);
                }
            }
            return new PdfLogo(pw, ph, width, height, ms.ToArray());
        }
        catch (Exception ex) when (ex is FormatException or ImageFormatException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }
}
