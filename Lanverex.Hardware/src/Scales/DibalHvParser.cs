using System.Globalization;

namespace Lanverex.Hardware.Scales;

/// <summary>Parte de un ticket general de balanza de etiquetado (registro HV). Solo lectura.</summary>
public sealed record ScaleSalePart(
    string TicketNumber,
    int Part,
    bool IsLastPart,
    DateTime? SaleTime,
    decimal Total,
    IReadOnlyList<ScaleSaleItem> Items,
    string Raw,
    DateTime ReceivedAt);

/// <summary>
/// Interpreta los registros HV de un ticket general.
/// </summary>
public static class DibalHvParser
{
    /// <summary>Longitud total del registro, en caracteres.</summary>
    public const int RecordLength = 130;

    /// <summary>
    /// Two item slots of 39 characters each, at 41–79 and 80–118. The sale time then sits at
    /// 120–129.
    /// </summary>
    private const int FirstItemStart = 41;
    private const int ItemLength = 39;

    /// <summary>Tipo de registro de la balanza (2-3) sin parsear, si la línea lo trae en esa posición.</summary>
    public static string TypeOf(string raw) => raw.Length >= 4 ? raw.Substring(2, 2) : "";

    /// <summary>Intenta interpretar una línea como un registro de ticket: números con ceros a la izquierda y hora al final de 10 dígitos (HHmmddMMyy).</summary>
    public static bool TryParse(string raw, DateTime receivedAt, out ScaleSalePart? part)
    {
        part = null;
        // Trimming lets trailing line breaks or padding through. Every offset below counts from
        // the first non-blank character.
        raw = raw.Trim();
        if (raw.Length < RecordLength || raw.Substring(2, 2) != "HV" || raw[10] != 'T') return false;
        if (!Digits(raw.AsSpan(4, 6))) return false;
        // NumberStyles.None accepts digits only, so a sign or space in any numeric field rejects
        // the whole record.
        if (!int.TryParse(raw.AsSpan(11, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var part1))
            return false;

        switch (raw[13])
        {
            case 'F' or 'I' or 'M':
                if (!long.TryParse(raw.AsSpan(15, 10), NumberStyles.None, CultureInfo.InvariantCulture, out var total)) return false;

                var detail = new List<ScaleSaleItem>(2);
                for (var i = 0; i < 2; i++)
                {
                    var item = raw.AsSpan(FirstItemStart + i * ItemLength, ItemLength);
                    if (!int.TryParse(item[..6], NumberStyles.None, CultureInfo.InvariantCulture, out var pluItem)
                        || !long.TryParse(item.Slice(7, 10), NumberStyles.None, CultureInfo.InvariantCulture, out var weightGrams)
                        || !long.TryParse(item.Slice(17, 13), NumberStyles.None, CultureInfo.InvariantCulture, out var priceCents)
                        || !long.TryParse(item.Slice(30, 6), NumberStyles.None, CultureInfo.InvariantCulture, out var weightCents))
                        return false;
                    // A slot with PLU 0 and weight 0 is empty and skipped, so Items holds zero to
                    // two entries. The item number stays slot index + 1.
                    if (pluItem == 0 && weightGrams == 0) continue;

                    var byUnit = item[6] == '1';
                    // By unit, price is weightGrams / weightCents rounded to 3 places (1500 / 3 =
                    // 500.000), and the > 0 guard avoids dividing by zero. Otherwise it is
                    // priceCents / 10000 (4200000 gives 420).
                    var price = byUnit && weightCents > 0
                        ? decimal.Round((decimal)weightGrams / weightCents, 3)
                        : priceCents / 10000m;
                    detail.Add(new ScaleSaleItem(i + 1, pluItem.ToString("D6", CultureInfo.InvariantCulture), price, weightGrams, weightCents, byUnit));
                }

                // A time that does not parse leaves SaleTime null instead of rejecting the record.
                var time = DateTime.TryParseExact(raw[120..130], "HHmmddMMyy",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? (DateTime?)t : null;
                // The ticket number is kept as text with its leading zeros.
                part = new ScaleSalePart(raw.Substring(4, 6), part1, raw[13] == 'F', time, total, detail, raw, receivedAt);
                return true;
            default:
                return false;
        }
    }

    private static bool Digits(ReadOnlySpan<char> s)
    {
        foreach (var c in s)
            if (!char.IsAsciiDigit(c)) return false;
        // An empty span does not count as digits.
        return s.Length > 0;
    }
}
