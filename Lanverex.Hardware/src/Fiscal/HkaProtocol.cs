using System.Globalization;
using System.Text;
using Lanverex.Contracts;

namespace Lanverex.Hardware.Fiscal;

/// <summary>
/// Protocolo de las impresoras fiscales HKA: tramas con LRC sobre un enlace serie
/// (8 bits, paridad par, 1 bit de parada).
///
/// Toda la información del documento va en comandos (cliente, documento de referencia,
/// líneas, comentarios). Cerramos con «3» y después van los pagos.
///
/// Los caracteres de marca van «!"#» para las tasas 1–3 y espacio para exento; en una
/// nota de crédito la marca es «d» seguida del número de tasa.
///
/// El importe llega a la impresora redondeado a los decimales de cada campo.
/// </summary>
public static class HkaProtocol
{
    public const byte Stx = 0x02, Etx = 0x03, Enq = 0x05, Ack = 0x06, Nak = 0x15;

    /// <summary>40 columnas, como una térmica.</summary>
    public const int TextWidth = 40;

    /// <summary>
    /// XOR of every body byte, then ETX folded in; STX is not included. Example: body "3" (0x33)
    /// gives 0x33 ^ 0x03 = 0x30.
    /// </summary>
    public static byte Lrc(ReadOnlySpan<byte> data)
    {
        byte lrc = 0;
        foreach (var b in data) lrc ^= b;
        return (byte)(lrc ^ Etx);
    }

    /// <summary>Empaqueta un comando PnP: STX cmd ETX lrc.</summary>
    public static byte[] Frame(string command)
    {
        // After Ascii every character is one byte in 0x20–0x7E, so no STX or ETX can appear inside
        // the body and break the framing.
        var body = Encoding.ASCII.GetBytes(Ascii(command));
        var f = new byte[body.Length + 3];
        f[0] = Stx;
        body.CopyTo(f, 1);
        f[^2] = Etx;
        f[^1] = Lrc(body);
        return f;
    }

    /// <summary>Solo ASCII imprimible: esta impresora no entiende acentos.</summary>
    public static string Ascii(string text)
    {
        var sb = new StringBuilder(text.Length);
        // FormD splits an accented letter into its base letter plus a combining mark. Dropping the
        // mark turns "é" into "e" instead of "?".
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c is '\t' or '\n' or '\r' ? ' ' : c < 0x20 || c > 0x7E ? '?' : c);
        }
        return sb.ToString();
    }

    private static string Cut(string text, int width = TextWidth)
    {
        var s = Ascii(text).Trim();
        return s.Length > width ? s[..width] : s;
    }

    /// <summary>Importe como la impresora lo quiere: sin coma, con todos los ceros.</summary>
    public static string Digits(decimal value, int integers, int decimals)
    {
        // The sign is dropped and the value is scaled to whole units of the last decimal. Example:
        // 12.345 with 8 integers and 2 decimals becomes 1235, sent as "0000001235". Anything over
        // ten digits throws.
        var unscaled = Math.Round(Math.Abs(value) * (decimal)Math.Pow(10, decimals), 0,
            MidpointRounding.AwayFromZero);
        var s = unscaled.ToString("0", CultureInfo.InvariantCulture);
        var width = integers + decimals;
        if (s.Length > width)
            throw new InvalidOperationException($"El valor {value} no cabe en la impresora fiscal.");
        return s.PadLeft(width, '0');
    }

    /// <summary>
    /// On a credit note the digit is the enum's numeric value, so renumbering FiscalTaxSlot changes
    /// what the printer receives.
    /// </summary>
    private static string TaxMark(FiscalTaxSlot tax, FiscalDocumentKind kind) =>
        kind == FiscalDocumentKind.CreditNote
            ? "d" + ((int)tax)
            : tax == FiscalTaxSlot.Rate1 ? "!"
            : tax == FiscalTaxSlot.Rate2 ? "\""
            : tax == FiscalTaxSlot.Rate3 ? "#"
            : " "; // Exento

    /// <summary>
    /// Los comandos de un documento, en orden: comprador, documento de referencia en una nota
    /// de crédito o débito, líneas, comentarios opcionales, el cierre «3» y los pagos.
    /// Sin pagos positivos se cobra el total en efectivo.
    /// </summary>
    public static IReadOnlyList<string> Commands(FiscalDocumentDto d)
    {
        var cmds = new List<string>
        {
            "iR*" + Cut(d.CustomerTaxId, 14),
            "iS*" + Cut(d.CustomerName, TextWidth),
        };
        if (!string.IsNullOrWhiteSpace(d.CustomerAddress))
            cmds.Add("i01" + Cut("Direccion: " + d.CustomerAddress, TextWidth));

        if (d.Reference is { } r && d.Kind != FiscalDocumentKind.Invoice)
        {
            // PadLeft only fills; a number longer than 11 characters goes through whole.
            cmds.Add("iF*" + r.Number.PadLeft(11, '0'));
            cmds.Add("iI*" + Cut(r.MachineSerial, 10));
            cmds.Add("iD*" + r.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture));
        }

        foreach (var l in d.Lines)
        {
            var text = string.IsNullOrWhiteSpace(l.Code) ? l.Description : $"{l.Code} {l.Description}";
            cmds.Add(TaxMark(l.Tax, d.Kind) + Digits(l.UnitPrice, 8, 2) + Digits(l.Quantity, 5, 3)
                     + Cut(text));
        }

        foreach (var comment in d.Comments ?? [])
            cmds.Add("@" + Cut(comment));

        // Cierre del documento y sus pagos: «3».
        cmds.Add("3");
        var pagos = d.Payments.Where(p => p.Amount > 0).ToList();
        if (pagos.Count == 0) pagos = [new FiscalPaymentDto("Efectivo", 1, d.Total)];
        // Every payment except the last carries its amount; the last one is sent with only its
        // code.
        for (var i = 0; i < pagos.Count - 1; i++)
            cmds.Add("2" + pagos[i].Code.ToString("D2") + Digits(pagos[i].Amount, 10, 2));
        // El último pago sí cierra el documento.
        var mark = d.Kind == FiscalDocumentKind.CreditNote ? "f" : "1";
        cmds.Add(mark + pagos[^1].Code.ToString("D2"));

        return cmds;
    }

    /// <summary>
    /// Contadores del S1, como los reporta la impresora.
    /// </summary>
    public sealed record Counters(
        string? LastInvoice, string? LastCreditNote, string? LastDebitNote,
        int? ZCounter, string? Rif, string? Serial);

    /// <summary>
    /// The 88-character minimum keeps both the slices taken from the end and the invoice substring
    /// at index 21 in range.
    /// </summary>
    public static Counters ParseS1(string data)
    {
        // Serie, RIF y contador Z se cuentan desde el final de la respuesta.
        if (!data.StartsWith("S1", StringComparison.Ordinal) || data.Length < 88)
            return new Counters(null, null, null, null, null, null);

        // Counts from the end: Slice(s, 12, 22) is the 10 characters ending 12 before the end.
        // With 88 characters that is indices 66–75.
        string Slice(string s, int from, int until) => s[^until..^from];

        var serial = Slice(data, 12, 22).Trim();
        var rif = Slice(data, 22, 33).Trim();
        // A non-numeric Z field yields null, not an exception.
        var z = int.TryParse(Slice(data, 33, 37), out var zz) ? zz : (int?)null;

        // La última factura va desde el índice 21; las notas de débito y de crédito solo
        // vienen en respuestas de al menos 114 bytes.
        string? ultimaFac = data.Substring(21, 8), ultimaCredito = null, ultimaDebito = null;
        if (data.Length >= 114)
        {
            ultimaDebito = data.Substring(21 + 13, 8);   // Nota de Débito
            ultimaCredito = data.Substring(21 + 26, 8);  // Nota de Crédito
        }

        // Debit comes before credit in the response, but the record takes credit first; keep this
        // argument order.
        return new Counters(ultimaFac, ultimaCredito, ultimaDebito, z, rif, serial);
    }

    /// <summary>
    /// Estado de la impresora a partir de sus dos bytes de estado.
    /// </summary>
    public static (bool DocumentInProgress, DeviceState State, string Message) ParseStatus(byte sts1, byte sts2)
    {
        var inProgress = (sts1 & 0b11) != 0;
        if (sts2 == 0x40)
            return (inProgress, DeviceState.Ready, inProgress ? "Lista, con un documento a medias" : "Lista");
        if (sts2 >= 0x60)
            return (inProgress, DeviceState.Error, $"Error de la memoria fiscal (código {sts2:X2}). Llame al técnico autorizado.");
        // Checked after the two fault tests, so 0x61 reports a memory fault rather than paper.
        if ((sts2 & 0b000001) != 0)
            return (inProgress, DeviceState.PaperOut, "Sin papel o con poco papel");
        return (inProgress, DeviceState.Error, $"Falla de la impresora fiscal (código {sts2:X2}).");
    }
}
