using System.Linq;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Customers;

/// <summary>
/// El documento es la identidad del cliente, así que se guarda siempre igual sin importar
/// cómo lo teclee la operadora. Registro civil, tarjeta de identidad, cédula, tarjeta y
/// cédula de extranjería y NIT son solo números; los demás documentos aceptan letras.
/// El NIT es el único con dígito de verificación, y por eso el único que se puede comprobar.
/// </summary>
public static class CustomerDocuments
{
    public const int MinNumericLength = 3;
    public const int MaxNumericLength = 15;
    public const int MaxForeignLength = 20;

    /// <summary>
    /// Cuando el país trae sus propias reglas, mandan ellas y no estas tablas de Colombia.
    /// Para Colombia esto queda sin fijar.
    /// </summary>
    public static IPartyDocumentRules? CountryRules { get; private set; }

    public static void UseCountryRules(IPartyDocumentRules rules) => CountryRules = rules;

    public static bool IsNumeric(DocumentType type) => type switch
    {
        DocumentType.RegistroCivil or DocumentType.TarjetaIdentidad
            or DocumentType.CedulaCiudadania or DocumentType.TarjetaExtranjeria
            or DocumentType.CedulaExtranjeria or DocumentType.Nit => true,
        _ => false
    };

    public static string Normalize(DocumentType type, string? number)
    {
        // The final-consumer number never reaches the country rules and always goes through the
        // Colombian checks below.
        if (CountryRules is { } rules && number != Customer.FinalConsumerDocument)
            return rules.Normalize(type, number ?? string.Empty);

        // Spaces and dots are dropped, so " 1.234.567 " becomes "1234567". A null number is
        // treated as empty and rejected below.
        var upper = new string((number ?? string.Empty)
            .Where(c => !char.IsWhiteSpace(c) && c != '.')
            .ToArray()).ToUpperInvariant();

        if (upper.Length == 0)
            throw new DomainException("customer.document_required", "Indique el número de documento.");

        // Types that are not numeric keep letters and hyphens, have no minimum length and allow up
        // to 20 characters.
        if (!IsNumeric(type))
        {
            if (!upper.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                throw new DomainException("customer.document_chars",
                    "El número de documento solo lleva letras, números y guiones.");

            if (upper.Length > MaxForeignLength)
                throw new DomainException("customer.document_length",
                    $"El número de documento admite máximo {MaxForeignLength} caracteres.");

            return upper;
        }

        // Un NIT tecleado con guion se parte en el número y su dígito de verificación.
        if (type == DocumentType.Nit)
        {
            var dash = upper.IndexOf('-');
            // A leading dash is not split and fails the digit check below. Everything after the
            // first dash is taken as the check digit, so a second dash makes its length wrong.
            if (dash > 0)
            {
                var dv = upper[(dash + 1)..];
                upper = upper[..dash];

                // The check digit is verified only when the number part is all digits; otherwise
                // the digit error below is raised.
                if (upper.All(char.IsAsciiDigit))
                {
                    var expected = TaxIds.CheckDigit(upper);
                    // On a match, only the part before the dash is kept, so "900123456-7" is
                    // stored as "900123456".
                    if (dv.Length != 1 || !char.IsAsciiDigit(dv[0]) || dv[0] - '0' != expected)
                        throw new DomainException("customer.nit_dv",
                            $"El dígito de verificación no corresponde: el del NIT {upper} es {expected}.");
                }
            }
        }

        // For numeric types other than NIT, a dash is never split off and is rejected here.
        if (!upper.All(char.IsAsciiDigit))
            throw new DomainException("customer.document_digits",
                $"El número de {Label(type)} lleva solo números" +
                $"{(type == DocumentType.Nit ? ", sin el dígito de verificación" : "")}: " +
                $"«{upper}» tiene letras o símbolos.");

        // Length is counted after dots, spaces and any NIT check digit are removed.
        if (upper.Length is < MinNumericLength or > MaxNumericLength)
            throw new DomainException("customer.document_length",
                $"El número de {Label(type)} debe tener entre {MinNumericLength} y " +
                $"{MaxNumericLength} números.");

        return upper;
    }

    /// <summary>
    /// The cast is not checked. A value outside the enum makes IsNumeric false, so it gets the
    /// letters-and-hyphens rules.
    /// </summary>
    public static string Normalize(int documentType, string? number) =>
        Normalize((DocumentType)documentType, number);

    public static string Label(DocumentType type) => type switch
    {
        DocumentType.RegistroCivil => "registro civil",
        DocumentType.TarjetaIdentidad => "tarjeta de identidad",
        DocumentType.CedulaCiudadania => "cédula",
        DocumentType.TarjetaExtranjeria => "tarjeta de extranjería",
        DocumentType.CedulaExtranjeria => "cédula de extranjería",
        DocumentType.Nit => "NIT",
        _ => "documento"
    };
}
