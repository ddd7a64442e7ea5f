using Lanverex.Domain.Common;

namespace Lanverex.Countries.Venezuela;

/// <summary>
/// Registro de Información Fiscal: una letra (V venezolano, E extranjero, J jurídico, P pasaporte,
/// G gobierno), ocho dígitos y el dígito verificador. Se guarda junto (<c>J123456784</c>) y se
/// muestra con guiones (<c>J-12345678-4</c>).
/// </summary>
public static class Rif
{
    /// <summary>The letters in order: each one weighs its position plus one in the check digit.</summary>
    private const string Letters = "VEJPG";

    /// <summary>
    /// Deja el RIF en su forma guardada. Los números cortos se completan con ceros a la izquierda;
    /// si trae dígito verificador (el noveno dígito, o el que va solo tras el último guion) debe
    /// corresponder, y si no lo trae se calcula.
    /// </summary>
    public static string Normalize(string raw)
    {
        var clean = new string(raw.Trim().ToUpperInvariant().Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        if (clean.Length == 0 || !Letters.Contains(clean[0]))
            throw new DomainException("rif.letter", "El RIF empieza con V, E, J, P o G (por ejemplo J-12345678-9).");
        var rest = clean[1..].Trim('-');
        if (rest.Length == 0 || !rest.All(c => char.IsAsciiDigit(c) || c == '-'))
            throw new DomainException("rif.digits", "Después de la letra, el RIF lleva solo números.");

        string body;
        char? check = null;
        var last = rest.LastIndexOf('-');
        if (last > 0 && rest.Length - last == 2)
        {
            body = rest[..last].Replace("-", "");
            check = rest[^1];
        }
        else
        {
            body = rest.Replace("-", "");
            if (body.Length == 9)
            {
                check = body[8];
                body = body[..8];
            }
        }
        if (body.Length is 0 or > 8)
            throw new DomainException("rif.length", "El RIF lleva ocho números y el dígito verificador.");
        body = body.PadLeft(8, '0');

        var expected = CheckDigit(clean[0], body);
        if (check is { } given && given != expected)
            throw new DomainException("rif.check_digit", $"El dígito verificador del RIF no corresponde: debería ser {expected}.");
        return $"{clean[0]}{body}{expected}";
    }

    /// <summary>"J123456784" se muestra "J-12345678-4"; otra forma se devuelve tal cual.</summary>
    public static string Display(string taxId) =>
        taxId is { Length: 10 } && Letters.Contains(taxId[0]) && taxId[1..].All(char.IsAsciiDigit)
            ? $"{taxId[0]}-{taxId[1..9]}-{taxId[9]}"
            : taxId;

    /// <summary>
    /// Módulo 11: la letra pesa 4 y los ocho dígitos 3, 2, 7, 6, 5, 4, 3 y 2; el dígito es 11 menos
    /// el resto, y 0 cuando eso da 10 u 11.
    /// </summary>
    public static char CheckDigit(char letter, string eightDigits)
    {
        int[] weights = [3, 2, 7, 6, 5, 4, 3, 2];
        var sum = (Letters.IndexOf(letter) + 1) * 4;
        for (var i = 0; i < 8; i++) sum += (eightDigits[i] - '0') * weights[i];
        var digit = 11 - sum % 11;
        return (char)('0' + (digit >= 10 ? 0 : digit));
    }
}
