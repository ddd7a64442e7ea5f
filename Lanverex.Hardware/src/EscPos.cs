using System.Text;
using Lanverex.Contracts;
using QRCoder;

namespace Lanverex.Hardware;

/// <summary>Generador de comandos ESC/POS a partir de un documento. Es el núcleo testeable de la integración con la impresora.</summary>
public static class EscPos
{
    private const byte Esc = 0x1B, Gs = 0x1D;

    /// <summary>
    /// Runs before the first Render, so the 437, 850, 858 and 1252 lookups in EncodingFor resolve;
    /// without the provider, GetEncoding throws for them on .NET.
    /// </summary>
    static EscPos()
    {
        // CP437, CP850 y CP858 no vienen en .NET: hay que registrar el proveedor de code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Produces one byte stream for the whole document: reset, code table, optional drawer kick,
    /// then each line. Every styled line resets bold, size and alignment afterwards, so one line's
    /// style never leaks into the next.
    /// </summary>
    public static byte[] Render(PrintDocumentDto doc, DeviceSettings settings, bool includeDrawerPulse)
    {
        var charsPerLine = settings.CharsPerLine;
        var enc = EncodingFor(settings.CodePage);
        var buf = new List<byte>(4096);

        void WriteBytes(params byte[] b) => buf.AddRange(b);
        void WriteText(string s) => buf.AddRange(enc.GetBytes(s));

        WriteBytes(Esc, (byte)'@'); // initialise
        // The same number picks the printer table here and the .NET encoding in EncodingFor, so
        // the two stay in step; an unmapped number is still sent, but the text is encoded as 437.
        WriteBytes(Esc, 0x74, (byte)settings.CodePage); // select character table

        if (includeDrawerPulse && settings.CashDrawer)
            WriteBytes(DrawerPulse());

        foreach (var line in doc.Lines)
        {
            switch (line.Kind)
            {
                case PrintLineKind.Text:
                    WriteBytes(Esc, 0x61, (byte)line.Align); // alignment applies to the block
                    WriteBytes(Esc, 0x45, (byte)(line.Bold ? 1 : 0));
                    WriteBytes(Gs, 0x21, (byte)(line.DoubleSize ? 0x11 : 0x00)); // double width+height
                    // Double size halves the columns, e.g. 48 → 24. An empty Text still yields one
                    // empty line.
                    foreach (var w in Wrap(line.Text ?? string.Empty, line.DoubleSize ? charsPerLine / 2 : charsPerLine))
                    {
                        WriteText(w);
                        WriteBytes(0x0A);
                    }
                    WriteBytes(Gs, 0x21, 0x00);
                    WriteBytes(Esc, 0x45, 0x00);
                    WriteBytes(Esc, 0x61, 0x00);
                    break;

                case PrintLineKind.Columns:
                    WriteBytes(Esc, 0x61, 0x00);
                    WriteBytes(Esc, 0x45, (byte)(line.Bold ? 1 : 0));
                    var width = line.DoubleSize ? charsPerLine / 2 : charsPerLine;
                    WriteBytes(Gs, 0x21, (byte)(line.DoubleSize ? 0x11 : 0x00));
                    WriteText(Columns(line.Text ?? string.Empty, line.Right, width));
                    WriteBytes(0x0A);
                    WriteBytes(Gs, 0x21, 0x00);
                    WriteBytes(Esc, 0x45, 0x00);
                    break;

                case PrintLineKind.Separator:
                    WriteText(new string('-', charsPerLine));
                    WriteBytes(0x0A);
                    break;

                case PrintLineKind.Feed:
                    WriteBytes(Esc, 0x64, 0x02); // feed 2 lines
                    break;

                case PrintLineKind.Barcode:
                    if (!string.IsNullOrEmpty(line.Text))
                    {
                        WriteBytes(Esc, 0x61, 0x01);
                        // CODE128 (GS k 73) with explicit height/width/HRI. Code set B = ASCII 32-127.
                        WriteBytes(Gs, 0x68, 60); // height in dots
                        WriteBytes(Gs, 0x77, 2); // module width
                        WriteBytes(Gs, 0x48, 2); // text below the bars
                        // The "{B" prefix counts in the length byte: "12345" is sent as 7 bytes.
                        var data = Encoding.ASCII.GetBytes("{B" + line.Text);
                        WriteBytes(Gs, 0x6B, 0x49, (byte)data.Length);
                        WriteBytes(data);
                        WriteBytes(0x0A, Esc, 0x61, 0x00);
                    }
                    break;

                case PrintLineKind.QrCode:
                    if (!string.IsNullOrEmpty(line.Text))
                    {
                        WriteBytes(Esc, 0x61, 0x01);
                        WriteBytes(QrImage(line.Text, settings.PaperWidthMm));
                        WriteBytes(0x0A, Esc, 0x61, 0x00);
                    }
                    break;

                case PrintLineKind.Image:
                    if (line.Image is { Width: > 0, Height: > 0 })
                    {
                        WriteBytes(Esc, 0x61, 0x01);
                        WriteBytes(RasterImageCommands(line.Image, settings.PaperWidthMm));
                        WriteBytes(Esc, 0x61, 0x00);
                    }
                    break;

                case PrintLineKind.Cut:
                    WriteBytes(Esc, 0x64, 0x03);
                    WriteBytes(Gs, 0x56, 0x42, 0x00); // partial cut with feed
                    break;
            }
        }

        return [.. buf];
    }

    /// <summary>Dots available for a raster image on a paper of the given width.</summary>
    public static int PrintableDots(int paperWidthMm) => paperWidthMm > 58 ? 576 : 384;

    /// <summary>Encodes a monochrome image as one or more GS v 0 (raster) blocks. The image is fitted to
    /// the paper's printable width and split into bands of at most 128 lines.</summary>
    public static byte[] RasterImageCommands(RasterImage image, int paperWidthMm)
    {
        var fitted = image.FitWidth(PrintableDots(paperWidthMm));
        var cmd = new List<byte>(fitted.Bits.Length + 64);
        const int Band = 128;
        // A 300-row image becomes blocks of 128, 128 and 44 rows, each with its own header.
        for (int y = 0; y < fitted.Height; y += Band)
        {
            var strip = fitted.Slice(y, Math.Min(Band, fitted.Height - y));
            int rowBytes = strip.RowBytes;
            // Width in bytes and height in rows, low byte first: 576 dots → 72 bytes → 72, 0.
            cmd.AddRange([Gs, 0x76, 0x30, 0x00, (byte)(rowBytes % 256), (byte)(rowBytes / 256), (byte)(strip.Height % 256), (byte)(strip.Height / 256)]);
            cmd.AddRange(strip.Bits);
        }
        return [.. cmd];
    }

    /// <summary>ESC p m t1 t2 — drive the drawer kick pin.</summary>
    public static byte[] DrawerPulse() => [Esc, (byte)'p', 0x00, 0x19, 0xFA];

    /// <summary>DLE EOT n — real-time status request.</summary>
    public static byte[] StatusQuery(byte n) => [0x10, 0x04, n];

    public static DeviceState ParseStatus(byte offline, byte paper)
    {
        // Checked first, so a reading with both paper bits set is PaperOut whatever the offline
        // byte says; the remaining checks run in priority order.
        if ((paper & 0x60) == 0x60) return DeviceState.PaperOut; // both sensors
        if ((offline & 0x04) != 0) return DeviceState.CoverOpen;
        if ((offline & 0x20) != 0) return DeviceState.PaperOut;
        if ((offline & 0x40) != 0) return DeviceState.Error;
        return DeviceState.Ready;
    }

    /// <summary>Left-aligned text padded out to <paramref name="width"/> by a right-aligned value (prices).</summary>
    public static string Columns(string left, string? right, int width)
    {
        // The result is never longer than width: at width 32, "Café con leche" and "4.500" give 14
        // characters, 13 spaces and 5 characters. A right value as wide as the line fills it
        // alone.
        if (string.IsNullOrEmpty(right)) return Truncate(left, width);
        var r = Truncate(right, width);
        var l = Truncate(left, Math.Max(0, width - r.Length - 1));
        return l + new string(' ', width - l.Length - r.Length) + r;
    }

    public static IEnumerable<string> Wrap(string text, int width)
    {
        // Deliberately simple, word-boundary wrapping.
        if (text.Length <= width) { yield return text; yield break; }
        var line = new StringBuilder();
        foreach (var word in text.Split(' '))
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            // A word longer than the whole line gets hard-broken.
            var rest = word;
            for (; width > 0 && rest.Length > width; rest = rest[width..]) yield return rest[..width];
            line.Append(rest);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    private static string Truncate(string s, int width) => s.Length > width ? s[..Math.Max(0, width)] : s;

    /// <summary>Target width of the QR code, in printer dots.</summary>
    public static int QrTargetDots(int paperWidthMm) => paperWidthMm > 58 ? 320 : 256;

    /// <summary>A QR code as a <c>GS v 0</c> raster image command, each module magnified by an integer
    /// factor up to what the paper's printable width allows.
    /// Error-correction level M — the usual default for a receipt code.</summary>
    internal static byte[] QrImage(string text, int paperWidthMm)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        const int trim = 3; // modules cut off the generated quiet zone on every side, to save space on narrow paper
        // Trimming three modules on every side shrinks the printed matrix by six.
        int matrixSize = modules.Count - 2 * trim;
        int printable = paperWidthMm <= 58 ? 384 : 576;
        int target = QrTargetDots(paperWidthMm);
        // On 58 mm a 33-module matrix gives 256/33 ≈ 7.76 → factor 8, which makes 264 dots and 33
        // bytes per row. The factor stays within 1..8.
        int factor = Math.Clamp((int)Math.Round((double)target / matrixSize), 1, 8);
        // Never magnify past the printable width, nor far past the target.
        while (factor > 1 && (matrixSize * factor > printable || matrixSize * factor > target * 5 / 4)) factor--;
        int size = matrixSize * factor;
        int rowBytes = (size + 7) / 8;
        var bits = new byte[rowBytes * size]; // one bit per printed dot, MSB first, 1 = black
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Each dot maps back to module (y/factor, x/factor), shifted by the trim.
                if (modules[y / factor + trim][x / factor + trim]) bits[y * rowBytes + x / 8] |= (byte)(0x80 >> x % 8);
            }
        var cmd = new List<byte>(bits.Length + 8) { 0x1D, (byte)'v', (byte)'0', 0x00, (byte)(rowBytes % 256), (byte)(rowBytes / 256), (byte)(size % 256), (byte)(size / 256) };
        cmd.AddRange(bits);
        return [.. cmd];
    }

    /// <summary>
    /// Keys are ESC t table numbers, the same value Render sends to the printer.
    /// </summary>
    private static Encoding EncodingFor(int escPosTable) => escPosTable switch
    {
        16 => Encoding.GetEncoding(1252),  // WPC1252
        19 => Encoding.GetEncoding(858),   // PC858
        2 => Encoding.GetEncoding(850),    // CP850
        _ => Encoding.GetEncoding(437),    // PC437
    };
}
