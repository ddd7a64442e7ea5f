using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using System.Text.RegularExpressions;

namespace Lanverex.UI.Shared;

// Datos de contacto de un tercero (cliente, proveedor, obrero) tal como viajan
// a la BD: solo el texto que realmente venga — nada de guiones ni espacios
// inventados — y validados aquí primero.
public static partial class ContactInput
{
    public const string PhoneError = "El teléfono solo puede tener números.";
    public const string EmailError = "Correo no válido (ejemplo: nombre@dominio.com).";

    // Solo números; los espacios, paréntesis, guiones y puntos se toleran.
    // Vacío también vale.
    public static bool IsValidPhone(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }
        // Separators are removed before the check, and anything else fails, including '+' and
        // non-ASCII digits. "(601) 555-1234" passes, but "+57 3001234567" does not.
        return value.Where(c => !char.IsWhiteSpace(c) && c is not ('(' or ')' or '-' or '.')).All(char.IsAsciiDigit);
    }

    // El mensaje de por qué no sirve el teléfono, o null si está bien:
    // entre 7 y 15 números.
    public static string? PhoneProblem(string? value)
    {
        if (!IsValidPhone(value))
        {
            return PhoneError;
        }

        // Blank input has zero digits and passes both limits. "555-12" counts 5 digits and is too
        // short, and 16 digits is too long.
        int n = Digits(value).Length;
        if (n > 0 && n < 7)
        {
            return "El teléfono debe tener al menos 7 números.";
        }
        return n <= 15
            ? null
            : "El teléfono admite máximo 15 números.";
    }

    // Solo los números de un texto.
    public static string Digits(string? value) => new((value ?? "").Where(char.IsAsciiDigit).ToArray());

    // Correo: algo antes de la arroba, un dominio con punto y una terminación
    // de al menos dos letras, todo en minúsculas.
    [GeneratedRegex(@"^[a-z0-9._%+\-]+@[a-z0-9\-]+(\.[a-z0-9\-]+)*\.[a-z]{2,}$")]
    private static partial Regex EmailPattern();

    public static bool IsValidEmail(string? value)
        => string.IsNullOrWhiteSpace(value) || EmailPattern().IsMatch(value);

    // El mensaje de por qué no sirve el correo, o null si está bien.
    public static string? EmailProblem(string? value)
        => IsValidEmail(value) ? null : EmailError;

    // Lo que el usuario va escribiendo: en minúsculas, solo letras, números
    // y . _ - + @, con una sola arroba.
    public static string CleanEmail(string? value)
    {
        string clean = new((value ?? "").ToLowerInvariant()
            .Where(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_' or '-' or '+' or '@').ToArray());
        // Después de la arroba ya no sigue viniendo arroba.
        int at = clean.IndexOf('@');
        return at < 0 ? clean : clean[..(at + 1)] + clean[(at + 1)..].Replace("@", "");
    }

    // Nombre corto de la ley de protección de datos del país:
    // " (Ley 1581 de 2012)" en Colombia, "" en los demás.
    public static string PrivacyLaw
        => CountryFormat.Current.Code == "CO" ? " (Ley 1581 de 2012)" : "";

    // Si el país trae su propia lista de tipos de documento.
    public static bool CountryDocuments => CountryFormat.Current.PartyDocuments is { Count: > 0 };

    /// <summary>
    /// The country's list keeps its own order. Without one, every enum value is offered.
    /// </summary>
    public static IReadOnlyList<CustomerDocType> DocumentTypes
        => CountryFormat.Current.PartyDocuments is { Count: > 0 } options
            ? [.. options.Select(o => o.Type)]
            : Enum.GetValues<CustomerDocType>();

    // El nombre del tipo en este país (null si el tipo no vive en su lista).
    public static string? CountryLabel(CustomerDocType type)
        => CountryFormat.Current.PartyDocuments?.FirstOrDefault(o => o.Type == type)?.Label;

    // La sigla corta del tipo en este país (DUI, Cédula, NIT, RUC...): la
    // que muestra la cajita de documento del cliente y la columna del
    // buscador (null si el tipo no vive en su lista).
    public static string? CountryShort(CustomerDocType type)
        => CountryFormat.Current.PartyDocuments?.FirstOrDefault(o => o.Type == type)?.Short;

    // El ejemplo de la cajita de captura (null si el tipo no vive en su lista).
    public static string? CountryPlaceholder(CustomerDocType type)
        => CountryFormat.Current.PartyDocuments?.FirstOrDefault(o => o.Type == type)?.Placeholder;

    // El número con la puntuación de este país, tal como se muestra y se
    // imprime.
    public static string DisplayDocument(CustomerDocType type, string? number)
        => CountryFormat.DisplayDocument(number);

    // Dígito de verificación visible solo en el NIT, cuando el país no trae
    // su propia lista.
    public static bool ShowsCheckDigit(CustomerDocType type)
        => type == CustomerDocType.Nit && !CountryDocuments;

    // Filtro de captura del documento (nx-digits / nx-nit / nx-doc) y si debe
    // guardarse como solo números.
    public static string DocumentFilter(CustomerDocType type)
        => CountryDocuments ? "nx-doc" : type switch
        {
            CustomerDocType.Nit => "nx-nit",
            _ when !IsNumericDocument(type) => "nx-doc",
            _ => "nx-digits",
        };

    /// <summary>
    /// When a country has its own document list, no type is numeric, so all types go through the
    /// letters-and-digits cleaning.
    /// </summary>
    public static bool IsNumericDocument(CustomerDocType type) => !CountryDocuments && type is
        CustomerDocType.RegistroCivil or CustomerDocType.TarjetaIdentidad or CustomerDocType.CedulaCiudadania
        or CustomerDocType.TarjetaExtranjeria or CustomerDocType.CedulaExtranjeria or CustomerDocType.Nit;

    public static string? CleanDocument(CustomerDocType type, string? value)
    {
        string raw = value ?? "";
        if (type == CustomerDocType.Nit && !CountryDocuments)
        {
            // NIT: la base en números y, si trae guion, un solo dígito de
            // verificación.
            int cut = raw.IndexOf('-');
            // Only the first dash splits the base from the check digit. "900.123.456-78" becomes
            // "900123456-7", "900123456-" stays "900123456-", and "-5" has no base digits, so it
            // becomes empty.
            string body = Digits(cut < 0 ? raw : raw[..cut]);
            if (cut < 0 || body.Length == 0)
            {
                return body;
            }
            string dv = Digits(raw[(cut + 1)..]);
            return body + "-" + (dv.Length > 0 ? dv[..1] : "");
        }
        if (IsNumericDocument(type))
        {
            return Digits(raw);
        }
        // Letras y números en MAYÚSCULAS, guion si lo trae; nada más.
        return new string(raw.ToUpperInvariant()
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
    }

    // Por qué no sirve el documento, o null si está bien (o vacío): el NIT
    // entre 3 y 15 números y, si lo trae, con el dígito de verificación que le
    // corresponde; los documentos numéricos entre 3 y 15; los demás, hasta 20.
    public static string? DocumentProblem(CustomerDocType type, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        if (type == CustomerDocType.Nit && !CountryDocuments)
        {
            // The length limits count only the base digits, so dots and the check digit don't
            // count toward them.
            string body = NitBase(value);
            int count = body.Length;
            if (count is < 3 or > 15)
            {
                return "El NIT debe tener entre 3 y 15 números.";
            }
            // Si escribieron el dígito de verificación, que sea el que
            // corresponde a esos números.
            int dash = value.IndexOf('-');
            // The check digit is compared only when exactly one character follows the first dash.
            // "123456-" and "123456-12" skip the comparison.
            if (dash >= 0 && value[(dash + 1)..] is { Length: 1 } dv
                && (dv[0] - '0') != TaxCatalog.CheckDigit(body))
            {
                return $"El dígito de verificación de este NIT es {TaxCatalog.CheckDigit(body)}.";
            }
            return null;
        }
        if (IsNumericDocument(type))
        {
            // This counts every character, not just digits, so "123.456" counts as 7.
            int count = value.Length;
            return count is >= 3 and <= 15
                ? null
                : "Debe tener entre 3 y 15 números.";
        }
        return value.Length > 20 ? "Máximo 20 caracteres." : null;
    }

    // Los números de la base de un NIT (lo que va antes del guion).
    public static string NitBase(string? value)
        => Digits((value ?? "").Split('-')[0]);

    // Códigos: sin espacios ni caracteres de control, en MAYÚSCULAS salvo
    // que se pida upper=false.
    public static string CleanCode(string? value, bool upper = true)
    {
        // Whitespace is removed anywhere, not just at the ends, so " ab 12 " becomes "AB12".
        string letters = new((value ?? "")
            .Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
        return upper ? letters.ToUpperInvariant() : letters;
    }
}
