using System.Text;
using Lanverex.Contracts;

namespace Lanverex.Application.Retail;

/// <summary>
/// Etiquetas como RASTER compuesto en el servidor y enviado a la impresora con el comando de gráficos
/// binario de cada lenguaje (ZPL, TSPL, EPL).
///
/// Conversión bitmap → impresora:
///   · 1 = negro (convención del renderer).
///   · ZPL  (^GF): 1 = negro, fila alineada a byte → el buffer va TAL CUAL.
///   · TSPL (BITMAP): bit en 0 = negro → bits INVERTIDOS respecto del renderer.
///   · EPL  (GW):     bit en 0 = negro → bits INVERTIDOS respecto del renderer.
/// </summary>
public static class LabelGraphics
{
    private static System.Globalization.CultureInfo Inv => System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Normaliza el bitmap a los puntos de la cabeza de la impresora. La etiqueta se DISEÑA a 8 puntos por
    /// milímetro (~203 dpi); con otra resolución se reescala. Si la diferencia es menor al 5 % se devuelve
    /// la imagen tal cual. Muestreo vecino más cercano: los CÓDIGOS DE BARRAS conservan módulos íntegros —
    /// un suavizado los mataría.
    /// </summary>
    public static RasterImage ForDpi(RasterImage image, int dpi)
    {
        // Target dots per millimetre over the design's 8. For example, 300 dpi gives 11.81 / 8 ≈
        // 1.48, so a 400-dot-wide label becomes 591 dots. 203 dpi gives ≈ 0.999, which is inside
        // the 5 % band, so the image is returned unchanged.
        var scale = dpi / 25.4 / 8.0;
        // A dpi of zero or less also returns the input untouched.
        if (dpi <= 0 || Math.Abs(scale - 1) < 0.05) return image;
        // Max keeps at least one dot even when a tiny image shrinks.
        var w = Math.Max(1, (int)Math.Round(image.Width * scale));
        var h = Math.Max(1, (int)Math.Round(image.Height * scale));
        var rowBytes = (w + 7) / 8;
        var bits = new byte[rowBytes * h];
        for (var y = 0; y < h; y++)
        {
            // Maps each target row back to a source row. The clamp guards against rounding that
            // would otherwise read one row past the source.
            var sy = Math.Min(image.Height - 1, (int)(y / scale));
            // Bits are packed MSB first, so bit 7 of each byte is the leftmost pixel of that group
            // of eight.
            for (var x = 0; x < w; x++)
                if (image.IsBlack(Math.Min(image.Width - 1, (int)(x / scale)), sy))
                    bits[y * rowBytes + x / 8] |= (byte)(0x80 >> x % 8);
        }
        return new RasterImage(w, h, bits);
    }

    /// <summary>ZPL II: imagen 1bpp en bloque de gráficos (la bitmap ya usa esta convención: 1 = negro).</summary>
    public static string Zpl(RasterImage image, int copies)
    {
        var total = image.RowBytes * image.Height;
        // Hex encoding doubles the byte count, and the 80 extra characters cover the surrounding
        // commands.
        var sb = new StringBuilder(total * 2 + 80);
        sb.Append("^XA^PW").Append(image.Width.ToString(Inv))
          .Append("^LL").Append(image.Height.ToString(Inv))
          .Append("^FO0,0^GFA,").Append(total.ToString(Inv)).Append(',').Append(total.ToString(Inv))
          .Append(',').Append(image.RowBytes.ToString(Inv)).Append(',')
          .Append(Convert.ToHexString(image.Bits, 0, total))
          .Append("^FS^PQ").Append(Math.Max(1, copies).ToString(Inv))
          .Append("^XZ\n");
        return sb.ToString();
    }

    /// <summary>
    /// TSPL: SIZE en milímetros, BITMAP con los bits INVERTIDOS.
    /// </summary>
    public static byte[] Tspl(RasterImage image, int copies, int dpi)
    {
        // This holds dots per millimetre, falling back to 203 dpi. For example, 400 dots / 7.99 ≈
        // 50.1 mm.
        var mmPerDot = (dpi <= 0 ? 203 : dpi) / 25.4;
        var ms = new MemoryStream();
        Ascii(ms, $"SIZE {Mm(image.Width / mmPerDot)} mm,{Mm(image.Height / mmPerDot)} mm\r\n" +
                  "GAP 2 mm,0\r\nCLS\r\n" +
                  $"BITMAP 0,0,{image.RowBytes.ToString(Inv)},{image.Height.ToString(Inv)},0,");
        ms.Write(Inverted(image)); // su 0 = negro: invertido
        Ascii(ms, "\r\nPRINT 1," + Math.Max(1, copies).ToString(Inv) + "\r\n");
        return ms.ToArray();
    }

    /// <summary>
    /// EPL2: q/Q declaran el ancho y el largo de la etiqueta (con 24 puntos de separación); GW va antes
    /// de P. Bits invertidos: para EPL el negro es el bit en 0.
    /// </summary>
    public static byte[] Epl(RasterImage image, int copies)
    {
        var ms = new MemoryStream();
        Ascii(ms, "\nN\n" +
                  $"q{image.Width.ToString(Inv)}\nQ{image.Height.ToString(Inv)},24\n");
        Ascii(ms, $"GW0,0,{image.RowBytes.ToString(Inv)},{image.Height.ToString(Inv)},");
        ms.Write(Inverted(image));
        Ascii(ms, "\nP" + Math.Max(1, copies).ToString(Inv) + "\n");
        return ms.ToArray();
    }

    /// <summary>Bits invertidos (renderer 1=negro → TSPL/EPL 0=negro). Los bits de relleno del byte final quedan en 1 (blanco, fuera de la imagen).</summary>
    private static byte[] Inverted(RasterImage image)
    {
        var total = image.RowBytes * image.Height;
        var inv = new byte[total];
        for (var i = 0; i < total; i++) inv[i] = (byte)~image.Bits[i];
        // For example, width 13 uses two row bytes and leaves three pad bits, so the last byte of
        // each row gets 0b111 ORed in.
        var padBits = image.RowBytes * 8 - image.Width;
        if (padBits > 0)
            for (var y = 0; y < image.Height; y++)
                inv[y * image.RowBytes + image.RowBytes - 1] |= (byte)((1 << padBits) - 1);
        return inv;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point as a dot in the printer command.
    /// </summary>
    private static string Mm(double mm) => Math.Round(mm, 1).ToString("0.#", Inv);
    private static void Ascii(Stream s, string text) => s.Write(Encoding.ASCII.GetBytes(text));
}

/// <summary>
/// Producto disponible para etiquetas de báscula: PLU, clave, nombre y precio.
/// </summary>
public sealed record LabelScaleItem(
    Guid ProductId, string Plu, string Key, string Name, decimal Price, bool ByUnit = false);

/// <summary>
/// Resultado de despachar uno o varios productos a las básculas. <see cref="Sent"/>: productos enviados;
/// <see cref="Rejected"/>: productos rechazados, CON el motivo en texto.
/// </summary>
public sealed record LabelScaleSendOutcome(
    bool Ok,
    string Message,
    IReadOnlyList<Guid> Sent,
    IReadOnlyList<(Guid ProductId, string Reason)> Rejected);

/// <summary>
/// Estado operativo de la báscula en este momento: si es alcanzable, el estado de recepción y las
/// fechas del último contacto, ticket y envío.
/// </summary>
public sealed record LabelScaleLiveStatus(
    bool Reachable,
    string Reception,
    string Message,
    DateTime? LastContactUtc,
    DateTime? LastTicketUtc,
    DateTime? LastSendUtc,
    string? LastSendMessage);

/// <summary>
/// Ticket de venta que informa la báscula. <see cref="Items"/> es la venta por ítem (PLU, peso en kilos
/// o unidades, precio unitario, importe); <see cref="Total"/> es el total del ticket.
/// </summary>
public sealed record IncomingScaleTicket(
    string Number,
    DateTime SaleTimeLocal,
    decimal Total,
    IReadOnlyList<(string Plu, decimal Weight, decimal UnitPrice, decimal Amount)> Items,
    string Raw,
    IReadOnlyList<string> Warnings,
    bool Complete);
