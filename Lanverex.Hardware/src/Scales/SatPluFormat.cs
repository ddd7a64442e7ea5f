using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Lanverex.Hardware.Scales;

/// <summary>
/// Paquetes JSON de productos y mapa de teclas para la balanza SAT.
/// </summary>
public static class SatPluFormat
{
    /// <summary>Cantidad de teclas de la balanza.</summary>
    public const int HotkeyCount = 224;
    public static readonly decimal MaxPrice = 9_999_999m;
    public const int MaxNameLength = 36;
    public const int PluPerPack = 4;

    /// <summary>
    /// Tipo de codigo de barras: depende del ancho en digitos del PLU y de si el importe va en pesos o en gramos.
    /// </summary>
    public static SatBarcode? BarcodeFor(int prefix, int pluDigits, bool valueIsPrice, out string? error)
    {
        error = null;
        // The prefix is passed on as Department and ends up in every pack entry.
        if (prefix < 20 || prefix > 29)
        { error = "El prefijo de balanza debe estar entre 20 y 29."; return null; }

        (int Type, string Description)? code;
        if (valueIsPrice)
        {
            // PLU digits and value digits add up to 10 in every type: 6+4, 5+5 and 4+6.
            code = pluDigits switch
            {
                6 => (1, "PLU de 6 dígitos y precio de 4 (hasta $9.999)"),
                5 => (2, "PLU de 5 dígitos y precio de 5 (hasta $99.999)"),
                4 => (3, "PLU de 4 dígitos y precio de 6 (hasta $999.999)"),
                _ => ((int, string)?)null,
            };
        }
        else
        {
            code = pluDigits switch
            {
                6 => (5, "PLU de 6 dígitos y peso en gramos de 4 (hasta 9,999 kg)"),
                5 => (7, "PLU de 5 dígitos y peso en gramos de 5 (hasta 99,999 kg)"),
                _ => ((int, string)?)null,
            };
        }

        // La SAT no imprime el peso con un PLU de 4 dígitos.
        if (code == null)
        { error = "La SAT no imprime el peso con un PLU de 4 dígitos. En Etiquetas de balanza use 5 o 6 dígitos de PLU, o que el código traiga el precio."; return null; }

        return new SatBarcode(code.Value.Type, prefix, $"Prefijo {prefix}, {code.Value.Description}.");
    }

    /// <summary>PLU sin ceros a la izquierda, ASCII, hasta lo que admite el tipo de codigo.</summary>
    public static ScaleProductLine? Normalize(ScaleProductLine p, int pluDigits, out string? error)
    {
        error = null;
        // Leading zeros are dropped before the width check, so "000123" fits 3 digits, while "000"
        // becomes empty and fails.
        var plu = (p.Plu ?? "").Trim().TrimStart('0');
        var name = DibalPluFormat.Clean(p.Description ?? "");

        if (plu.Length == 0 || !plu.All(char.IsAsciiDigit))
        { error = "El PLU debe ser un número distinto de 0."; return null; }
        if (plu.Length > pluDigits)
        { error = $"El PLU tiene más de {pluDigits} dígitos, los que caben en el código de la etiqueta."; return null; }

        // No avisa si no caben los 36 caracteres: los corta.
        if (name.Length == 0) { error = "Falta el nombre."; return null; }
        if (name.Length > MaxNameLength) name = name[..MaxNameLength].TrimEnd();

        if (p.Price <= 0) { error = "El precio debe ser mayor que cero."; return null; }
        // Here Price is whole pesos and goes into UnitPrice unchanged, with no PriceDivisor
        // applied.
        if (decimal.Truncate(p.Price) != p.Price)
        { error = "La balanza solo admite precios en pesos enteros."; return null; }
        if (p.Price > MaxPrice)
        { error = "El precio es demasiado alto para la balanza."; return null; }

        var key = (p.Key ?? "").Trim();
        // An empty key becomes null here, not "0" as in DibalPluFormat.
        return new ScaleProductLine(plu, key.Length == 0 ? null : key, name, p.Price, p.ByUnit);
    }

    /// <summary>Lista JSON de productos. Los campos que no se usan van en 0.</summary>
    public static string BuildPack(IEnumerable<ScaleProductLine> products, SatBarcode barcode)
    {
        using var ms = new MemoryStream();
        // The writer must be disposed, which flushes it, before ms.ToArray below. Reading earlier
        // can miss buffered bytes.
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartArray();
            foreach (var p in products)
            {
                // This expects a PLU already normalized, since non-digits would make int.Parse
                // throw.
                var pluNumber = int.Parse(p.Plu, CultureInfo.InvariantCulture);
                w.WriteStartObject();
                w.WriteString("PluName", p.Description);
                w.WriteNumber("LFCode", pluNumber);
                // Code carries the same number as LFCode, as text without leading zeros.
                w.WriteString("Code", pluNumber.ToString(CultureInfo.InvariantCulture));
                w.WriteNumber("BarCode", barcode.Type);
                // The cast drops any fraction, and Normalize lets only whole prices through.
                w.WriteNumber("UnitPrice", (long)p.Price);
                // By-unit products get 10 and all others get 4.
                w.WriteNumber("WeightUnit", p.ByUnit ? 10 : 4);
                w.WriteNumber("Deptment", barcode.Department);
                w.WriteNumber("Tare", 0);
                w.WriteNumber("ShlefTime", 0);
                w.WriteNumber("PackageType", 0);
                w.WriteNumber("PackageWeight", 0);
                w.WriteNumber("Tolerance", 0);
                w.WriteNumber("Message1", 0);
                w.WriteNumber("Message2", 0);
                w.WriteNumber("MultiLabel", 0);
                w.WriteNumber("Rebate", 0);
                w.WriteNumber("Account", 0);
                w.WriteNumber("QtyUnit", 0);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Mapa de teclas: la posición k-1 guarda el PLU de la tecla k; 0 es una tecla sin producto.
    /// </summary>
    public static int[] HotkeyTable(IEnumerable<(string Key, string Plu)> keys)
    {
        var m = new int[HotkeyCount];
        foreach (var (key, plu) in keys)
        {
            // Keys outside 1..224, blank keys and keys with signs or spaces are skipped without
            // error.
            if (!int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out var k) || k < 1 || k > HotkeyCount) continue;
            if (!int.TryParse(plu, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n <= 0) continue;
            // Later entries for a key already taken are ignored, though one PLU may still sit on
            // several keys.
            if (m[k - 1] != 0) continue;   // la primera gana
            m[k - 1] = n;
        }
        return m;
    }
}
