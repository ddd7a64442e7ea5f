using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lanverex.Contracts;

namespace Lanverex.Hardware.Scales;

/// <summary>
/// El diálogo con una balanza de mostrador por puerto serie: qué se le manda para pedir el peso y
/// cómo se lee el peso de lo que contesta.
/// </summary>
public static partial class CounterScaleProtocol
{
    /// <summary>
    /// Los envíos que piden el peso, en orden; se manda el siguiente mientras no llegue un peso.
    /// Texto: el comando con su fin de línea (en automático, primero CR LF y luego CR). Hex: bytes
    /// como «05 / 11», un envío por cada «/». Sin comando: ninguno, la balanza envía sola.
    /// </summary>
    public static IReadOnlyList<byte[]>? BuildCommand(ScaleCommandKind kind, string? command, ScaleLineEnding ending, out string? error)
    {
        error = null;
        var text = command?.Trim() ?? "";
        switch (kind)
        {
            case ScaleCommandKind.None:
                return [];
            case ScaleCommandKind.Hex:
                var steps = new List<byte[]>();
                foreach (var part in text.Split('/', StringSplitOptions.TrimEntries))
                {
                    var hex = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var bytes = new byte[hex.Length];
                    for (var i = 0; i < hex.Length; i++)
                        if (!byte.TryParse(hex[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                        { error = $"El comando «{text}» no es hexadecimal (ejemplo: 05 / 11)."; return null; }
                    if (bytes.Length == 0) { error = $"El comando «{text}» tiene un envío vacío."; return null; }
                    steps.Add(bytes);
                }
                return steps;
            default:
                if (text.Length == 0) { error = "Escriba el comando que pide el peso (por ejemplo W)."; return null; }
                return ending switch
                {
                    ScaleLineEnding.Cr => [Encoding.ASCII.GetBytes(text + "\r")],
                    ScaleLineEnding.CrLf => [Encoding.ASCII.GetBytes(text + "\r\n")],
                    ScaleLineEnding.AutoCrLfCr => [Encoding.ASCII.GetBytes(text + "\r\n"), Encoding.ASCII.GetBytes(text + "\r")],
                    _ => [Encoding.ASCII.GetBytes(text)],
                };
        }
    }

    /// <summary>
    /// El peso de la última trama completa (terminada en CR, LF o ETX) que trae un número, o null.
    /// Un número sin punto ni coma lleva <paramref name="decimals"/> decimales implícitos. Las
    /// tramas con «US» son de peso en movimiento. Con <paramref name="skipFirst"/> se descarta la
    /// primera trama, que puede haber llegado por la mitad.
    /// </summary>
    public static (decimal Kg, bool Stable)? ParseWeight(ReadOnlySpan<byte> data, int decimals, bool skipFirst = false)
    {
        var text = Encoding.Latin1.GetString(data);
        var frames = text.Split(['\r', '\n', '\x03']);
        // The last piece has no terminator yet, so it is never read.
        for (var i = frames.Length - 2; i >= (skipFirst ? 1 : 0); i--)
        {
            var match = Number().Match(frames[i]);
            if (!match.Success) continue;
            var digits = match.Value.Replace(" ", "").Replace(',', '.');
            if (!decimal.TryParse(digits, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
                continue;
            if (!digits.Contains('.')) value /= (decimal)Math.Pow(10, Math.Clamp(decimals, 0, 6));
            return (value, !frames[i].Contains("US", StringComparison.Ordinal));
        }
        return null;
    }

    /// <summary>Los bytes como texto legible: los de control entre ángulos, p. ej. &lt;CR&gt;.</summary>
    public static string Visible(ReadOnlySpan<byte> data)
    {
        var sb = new StringBuilder(data.Length);
        foreach (var b in data)
            sb.Append(b switch
            {
                0x02 => "<STX>", 0x03 => "<ETX>", 0x05 => "<ENQ>", 0x06 => "<ACK>", 0x0A => "<LF>",
                0x0D => "<CR>", 0x11 => "<DC1>", 0x15 => "<NAK>",
                < 0x20 or >= 0x7F => $"<{b:X2}>",
                _ => ((char)b).ToString(),
            });
        return sb.ToString();
    }

    public static string Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(data) is var h && h.Length > 0
        ? string.Join(' ', Enumerable.Range(0, h.Length / 2).Select(i => h.Substring(i * 2, 2)))
        : "";

    [GeneratedRegex(@"[-+]?\s*\d+(?:[.,]\d+)?")]
    private static partial Regex Number();
}
