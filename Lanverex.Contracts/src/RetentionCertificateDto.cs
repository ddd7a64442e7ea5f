/*
 * Records carry per-supplier totals and mailing results for retention certificates, and a static
 * helper writes their Spanish wording. Titles and short names are picked by retention type, and a
 * date range is turned into a period label. Period checks the range as a whole calendar year, then
 * a two-month block, then a single whole month, and otherwise falls back to an explicit date span.
 */
using System.Globalization;

namespace Lanverex.Contracts;

/// <summary>Proveedor para los certificados de retención: documentos, base y neto.</summary>
public sealed record RetentionCertificateSupplierDto(
    Guid SupplierId, string Name, string TaxId, string Email,
    int Documents, decimal Base, decimal Net);

/// <summary>Resultado del envío masivo por correo.</summary>
public sealed record RetentionCertificateSentDto(string Email);

/// <summary>Redacción de los comprobantes según el impuesto retenido.</summary>
public static class RetentionCertificateText
{
    /// <summary>
    /// Any retention type other than Source or Vat gets the industry-and-commerce wording.
    /// </summary>
    public static string Title(RetentionType kind) => kind switch
    {
        RetentionType.Source => "Certificado de retención en la fuente a título de renta",
        RetentionType.Vat => "Certificado de retención en la fuente a título de IVA",
        _ => "Certificado de retención del impuesto de industria y comercio",
    };

    public static string Short(RetentionType kind) => kind switch
    {
        RetentionType.Source => "Retención en la fuente",
        RetentionType.Vat => "Retención de IVA",
        _ => "Retención de ICA",
    };

    /// <summary>«Retención de IVA» → «retención de IVA», para el texto de los comprobantes.</summary>
    public static string InSentence(RetentionType kind) => $"r{Short(kind)[1..]}";

    private static readonly string[] Months =
    [
        "enero", "febrero", "marzo", "abril", "mayo", "junio",
        "julio", "agosto", "septiembre", "octubre", "noviembre", "diciembre",
    ];

    /// <summary>Periodo en lenguaje natural: año completo, bimestre o mes.</summary>
    public static string Period(DateOnly from, DateOnly to)
    {
        if (from.Year == to.Year && from.Month == 1 && from.Day == 1
            && to.Month == 12 && to.Day == 31)
        {
            return $"Año gravable {from.Year}";
        }

        // The range must start on day 1 of an odd month and end on the last day of the next month.
        // For example, 2024-03-01 to 2024-04-30 gives "Bimestre 2 de 2024 (marzo y abril)", since
        // (3+1)/2 = 2.
        if (from.Year == to.Year && from.Day == 1 && from.Month % 2 == 1
            && to.Month == from.Month + 1
            && to.Day == DateTime.DaysInMonth(to.Year, to.Month))
        {
            return $"Bimestre {((from.Month + 1) / 2)} de {from.Year} "
                + $"({Months[from.Month - 1]} y {Months[to.Month - 1]})";
        }

        if (from.Year == to.Year && from.Month == to.Month && from.Day == 1
            && to.Day == DateTime.DaysInMonth(to.Year, to.Month))
        {
            // Only the first letter is upper-cased, e.g. "Febrero de 2025".
            return $"{char.ToUpperInvariant(Months[from.Month - 1][0])}"
                + $"{Months[from.Month - 1][1..]} de {from.Year}";
        }

        // Invariant culture keeps the "/" separators whatever the current culture is.
        return string.Create(CultureInfo.InvariantCulture, $"Del {from:dd/MM/yyyy} al {to:dd/MM/yyyy}");
    }
}
