using System.Globalization;
using System.Text;

namespace Lanverex.Hardware.Scales;

/// <summary>Producto como lo maneja la balanza.</summary>
public sealed record ScaleProductLine(
    string Plu,
    string Key,
    string Description,
    decimal Price,
    bool ByUnit = false);

/// <summary>
/// Líneas de productos para la balanza de etiquetado. Campos separados por '|'; el precio se escribe en
/// pesos con punto decimal (42.00, no 4200). Los campos que siguen a los del producto quedan en valores fijos.
/// </summary>
public static class DibalPluFormat
{
    /// <summary>El descriptor de la balanza son 20 caracteres.</summary>
    public const int MaxDescriptionLength = 20;

    /// <summary>
    /// Price is divided by this on output, so 4200 is written as 42.00.
    /// </summary>
    public static readonly decimal PriceDivisor = 100m;

    /// <summary>
    /// Fixed fields after the by-unit flag. The leading '|' lets it join straight on.
    /// </summary>
    private const string Tail = "|1|0|0|1|0.00|00/00/0000|00/00/0000|0.000||0|0|1||";

    /// <summary>
    /// Deja la línea en la forma que entiende la balanza. Devuelve <c>null</c> y un motivo si no se puede escribir.
    /// </summary>
    public static ScaleProductLine? Normalize(ScaleProductLine p, out string? error)
    {
        error = null;
        var plu = (p.Plu ?? "").Trim();
        var key = (p.Key ?? "").Trim();
        var name = Clean(p.Description ?? "");

        int digits = plu.Length;
        // The digit checks run before int.Parse, so it cannot throw, and "000" is rejected as 0.
        if (digits == 0 || digits > 6 || !plu.All(char.IsAsciiDigit) || int.Parse(plu, CultureInfo.InvariantCulture) == 0)
        { error = "El PLU debe ser un número de 1 a 6 dígitos, distinto de 0."; return null; }
        // An empty key is allowed and becomes "0".
        if (key.Length > 3 || !key.All(char.IsAsciiDigit)) { error = "La tecla de la balanza debe tener hasta 3 dígitos."; return null; }
        if (name.Length == 0) { error = "Falta el nombre."; return null; }
        // The name is cut silently and then trailing spaces are dropped, so it can end up shorter
        // than 20.
        if (name.Length > MaxDescriptionLength) name = name[..MaxDescriptionLength].TrimEnd();

        if (p.Price <= 0) { error = "El precio debe ser mayor que cero."; return null; }
        var pesos = p.Price / PriceDivisor;
        // This passes only when Price is whole: 4250 gives 42.50 and passes, while 4250.5 gives
        // 42.505 and fails.
        if (decimal.Round(pesos, 2) != pesos)
        { error = "La balanza solo admite precios en pesos enteros."; return null; }
        // The limit is 999999.99 pesos, which is a Price of 99999999.
        if (pesos >= 1_000_000) { error = "El precio es demasiado alto para la balanza."; return null; }

        return new ScaleProductLine(plu, key.Length == 0 ? "0" : key, name, p.Price, p.ByUnit);
    }

    /// <summary>Una línea del archivo para un producto ya normalizado.</summary>
    public static string BuildLine(ScaleProductLine p) =>
        $"A|{p.Plu.PadLeft(6, '0')}|{(p.Key ?? "0").PadLeft(3, '0')}|{(p.Price / PriceDivisor).ToString("0.00", CultureInfo.InvariantCulture)}|{p.Description}||{(p.ByUnit ? 1 : 0)}" + Tail;

    /// <summary>A mayúsculas, sin acentos ni caracteres que se cuelen en los campos.</summary>
    internal static string Clean(string s)
    {
        // FormD splits accented letters into a base letter plus a mark, so dropping marks turns
        // "Á" into "A". '|' and control characters are removed so they cannot break fields or
        // lines.
        var decomposed = new string(s.Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && !char.IsControl(c) && c != '|')
            .Select(c => c is 'Ñ' or 'ñ' ? 'N' : c)
            .ToArray());
        // Runs of spaces collapse to one and the ends are trimmed, so the result may be empty.
        return string.Join(' ', decomposed.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
