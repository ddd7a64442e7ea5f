/*
 * Normalizes and formats customer identity documents for Venezuela: Normalize reduces input to its
 * stored form, and Display adds a dash back when showing it. Cédulas are stored as V or E followed
 * by digits, RIFs go to Rif in both directions, and any other type is treated as a passport.
 * Options lists the four choices with a label, a short code and a sample.
 */
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;

namespace Lanverex.Countries.Venezuela;

/// <summary>
/// Documentos de identidad de los clientes. Las cédulas se guardan con su letra al frente
/// (<c>V12345678</c>).
/// </summary>
public sealed class VenezuelaPartyDocuments : IPartyDocumentRules
{
    public string Normalize(DocumentType type, string? number)
    {
        // Upper-casing first lets a lower-case "v" prefix be stripped later as "V".
        var raw = number!.Trim().ToUpperInvariant();
        // Keeps only ASCII letters, digits and dashes, so "v 12.345.678" becomes "V12345678".
        var clean = new string(raw.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        if (clean.Length == 0) throw new DomainException("customer.document_required", "Indique el número de documento.");

        switch (type)
        {
            case DocumentType.CedulaCiudadania: case DocumentType.CedulaExtranjeria:
            {
                var prefix = type == DocumentType.CedulaCiudadania ? 'V' : 'E';
                // Strips a leading run of the expected letter and dashes, so "V-012345" gives
                // "012345"; an E number entered as a V cédula keeps its E and fails the digit
                // check.
                var digits = clean.TrimStart(prefix, '-').Replace("-", "");
                if (digits.Length == 0 || digits.Length > 9 || !digits.All(char.IsAsciiDigit))
                    throw new DomainException("customer.document_digits",
                        $"La cédula lleva solo números, hasta nueve (por ejemplo {prefix}-12345678).");
                // Leading zeros are dropped, so "012345" is stored as "V12345", and "000" is
                // stored as just "V".
                return prefix + digits.TrimStart('0');
            }
            case DocumentType.Nit:
                return Rif.Normalize(clean);
            default: // Passport
                // Dashes are removed and the 20-character limit applies afterwards, so "AB-123"
                // counts as 5 characters.
                var passport = clean.Replace("-", "");
                if (passport.Length > 20) throw new DomainException("customer.document_length", "El pasaporte admite hasta 20 caracteres.");
                return passport;
        }
    }

    /// <summary>
    /// A cédula stored as "V12345678" is shown as "V-12345678"; a one-character value skips that
    /// arm and is returned unchanged.
    /// </summary>
    public string Display(DocumentType type, string number) => type switch
    {
        DocumentType.CedulaCiudadania or DocumentType.CedulaExtranjeria when number.Length > 1 => $"{number[0]}-{number[1..]}",
        DocumentType.Nit => Rif.Display(number),
        _ => number,
    };

    /// <summary>
    /// Each tuple holds the document type, a label, a short code and a sample number.
    /// </summary>
    public IReadOnlyList<(DocumentType, string, string, string)> Options { get; } =
    [
        (DocumentType.CedulaCiudadania, "Cédula venezolana (V)", "V", "12345678"),
        (DocumentType.Nit, "RIF", "RIF", "J-12345678-9"),
        (DocumentType.CedulaExtranjeria, "Cédula de extranjero (E)", "E", "81234567"),
        (DocumentType.Pasaporte, "Pasaporte", "PA", "A1234567"),
    ];
}
