/*
 * Builds a one-page PDF licence certificate by hand. Render first collects the page as (font size,
 * text) lines, then turns them into a content stream of text operators plus an optional logo.
 * Last, it writes numbered PDF objects and a cross-reference table whose byte offsets it records
 * as it goes. All bytes pass through Latin-1, and Escape keeps every string within that range.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Lanverex.Server.Licensing;

/// <summary>
/// The licence certificate: one A4 page in PDF, written directly (Helvetica, the manufacturer's
/// JPEG logo as is), with the licensee, the licence terms, the manufacturer and distributor, and
/// the digest of the signed licence that identifies it.
/// </summary>
internal static class LicenseCertificate
{
    private static readonly Encoding Latin1 = Encoding.Latin1;

    public static byte[] Render(LicenseCertificateData d)
    {
        var l = d.License;
        // The size also sets the role: 12 marks a section heading drawn in the accent colour. An
        // empty string still takes a line, which is how the gaps between sections are made.
        var lines = new List<(int Size, string Text)>
        {
            (18, $"Certificado de licencia de {d.Product}"),
            (10, $"Versión {d.Version} · expedido el {d.GeneratedLocal.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture)}"),
            (10, ""),
            (12, "Licenciatario"),
            (10, l.Customer + (l.CustomerTaxId is { } tax ? $" · {tax}" : "")),
            (10, string.Join(" · ", new[] { l.CustomerAddress, l.CustomerLocation, l.CustomerActivity }.Where(s => !string.IsNullOrWhiteSpace(s)))),
            (10, l.LegalRepresentative is { } rep ? $"Representante legal: {rep} {l.LegalRepresentativeId}" : ""),
            (10, ""),
            (12, "Licencia"),
            (10, $"Licencia {l.LicenseId} · {l.Kind} · {l.State}"),
            (10, $"Emitida {l.IssuedUtc:yyyy-MM-dd} · vence {(l.ExpiresUtc is { } e ? e.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "sin vencimiento")}"),
            (10, $"Módulos: {string.Join(", ", l.Modules)} · sedes: {l.Sites}"),
            (10, $"Instalación {d.InstallationId} · equipo {d.Fingerprint}"),
            (10, ""),
        };
        foreach (var (title, party) in new[] { ("Fabricante", d.Manufacturer), ("Distribuidor", d.Distributor) })
        {
            if (party is null)
            {
                continue;
            }

            lines.Add((12, title));
            lines.Add((10, party.DisplayName + (string.IsNullOrWhiteSpace(party.TaxId) ? "" : $" · {party.TaxId}")));
            lines.Add((10, string.Join(" · ", new[] { party.Address, party.City, party.Phone, party.Email, party.Website }.Where(s => !string.IsNullOrWhiteSpace(s)))));
            lines.Add((10, ""));
        }

        lines.Add((8, "Huella de la licencia firmada (SHA-256):"));
        lines.Add((8, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(d.Token)))));

        // The logo is used only when there are JPEG bytes and Jpeg.Size returns a value. Otherwise
        // the tuple is default with a null jpeg, which leaves out both the drawing below and the
        // image object.
        var logo = d.Manufacturer.LogoJpeg is { } jpeg && Jpeg.Size(jpeg) is { } size ? (jpeg, size) : default;
        var content = new StringBuilder();
        if (logo.jpeg is not null)
        {
            // Fitted into a 120 x 60 pt box at the top right corner.
            var scale = Math.Min(120.0 / logo.size.Width, 60.0 / logo.size.Height);
            // The cm matrix stretches the image's unit square to the scaled size, lower-left
            // corner at (440, 760). A 600 x 300 logo gets scale min(0.2, 0.2) = 0.2 and becomes
            // 120 x 60, reaching 820 up and 560 across on the 595 x 842 page.
            content.Append(Inv($"q {logo.size.Width * scale:0.##} 0 0 {logo.size.Height * scale:0.##} 440 760 cm /Logo Do Q\n"));
        }

        // Baselines start at 770 and move down by size + 8. The line after the 18-point title sits
        // 26 points lower, and each 10-point line is followed 18 points lower; there is no second
        // page.
        var y = 770;
        foreach (var (fontSize, text) in lines)
        {
            // Rgb turns "#FF8000" into "1 0.502 0"; any other accent value, null included, gives
            // black.
            var color = fontSize == 12 ? Rgb(d.AccentHex) : "0 0 0";
            content.Append(Inv($"BT {color} rg /F1 {fontSize} Tf 50 {y} Td ({Escape(text)}) Tj ET\n"));
            y -= fontSize + 8;
        }

        // An object's position in this list becomes its number (index + 1). The references 2 0 R
        // to 6 0 R rely on this exact order, with the logo appended last as object 6.
        var objects = new List<byte[]>
        {
            Latin1.GetBytes("<< /Type /Catalog /Pages 2 0 R >>"),
            Latin1.GetBytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Latin1.GetBytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >>"
                + (logo.jpeg is null ? "" : " /XObject << /Logo 6 0 R >>") + " >> >>"),
            Stream("", Latin1.GetBytes(content.ToString())),
            Latin1.GetBytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
        };
        if (logo.jpeg is not null)
        {
            var colors = logo.size.Components switch { 1 => "/DeviceGray", 4 => "/DeviceCMYK", _ => "/DeviceRGB" };
            objects.Add(Stream($"/Type /XObject /Subtype /Image /Width {logo.size.Width} /Height {logo.size.Height} /ColorSpace {colors} /BitsPerComponent 8 /Filter /DCTDecode ", logo.jpeg));
        }

        using var pdf = new MemoryStream();
        void Write(string s) => pdf.Write(Latin1.GetBytes(s));
        Write("%PDF-1.4\n");
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Position);
            Write($"{i + 1} 0 obj\n");
            pdf.Write(objects[i]);
            Write("\nendobj\n");
        }

        var xref = pdf.Position;
        // Entry 0 is the free head of the table. Every entry is exactly 20 bytes: ten-digit
        // offset, space, five-digit generation, space, letter, space, newline.
        Write($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            Write($"{offset:D10} 00000 n \n");
        }

        Write($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return pdf.ToArray();
    }

    private static byte[] Stream(string dictionary, byte[] data) =>
        [.. Latin1.GetBytes($"<< {dictionary}/Length {data.Length} >>\nstream\n"), .. data, .. Latin1.GetBytes("\nendstream")];

    /// <summary>
    /// Characters above U+00FF become '?' so Latin-1 can encode them. The backslash is escaped
    /// before the parentheses; in the other order the added backslashes would be doubled again.
    /// </summary>
    private static string Escape(string text) =>
        new string(text.Select(c => c <= 'ÿ' ? c : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    /// <summary>"#RRGGBB" as PDF fill components; anything else is black.</summary>
    private static string Rgb(string hex) =>
        hex is ['#', _, _, _, _, _, _] && int.TryParse(hex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? Inv($"{(v >> 16) / 255.0:0.###} {((v >> 8) & 0xFF) / 255.0:0.###} {(v & 0xFF) / 255.0:0.###}")
            : "0 0 0";

    /// <summary>
    /// PDF operands need a dot as decimal separator. Under a comma culture 0.502 would print as
    /// 0,502 and break the operator.
    /// </summary>
    private static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
