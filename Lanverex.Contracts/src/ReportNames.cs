/*
 * Maps the report designer's enums to the Spanish labels shown to the customer, and lists the page
 * variable tokens with their meanings. Each method is a single switch expression whose discard arm
 * gives the label for one enum member, so any value not named in an explicit arm also gets that
 * label.
 */
namespace Lanverex.Contracts;

/// <summary>Nombres visibles de cada concepto del diseñador de reportes.</summary>
public static class ReportNames
{
    /// <summary>
    /// Page footer has no arm of its own: it, and any other unlisted band kind, falls through to
    /// the default "Pie de página".
    /// </summary>
    public static string Band(ReportBandKind kind) => kind switch
    {
        ReportBandKind.ReportHeader => "Encabezado del reporte",
        ReportBandKind.PageHeader => "Encabezado de página",
        ReportBandKind.GroupHeader => "Encabezado de grupo",
        ReportBandKind.Detail => "Detalle",
        ReportBandKind.GroupFooter => "Pie de grupo",
        ReportBandKind.ReportFooter => "Pie del reporte",
        ReportBandKind.ListHeader => "Encabezado de lista",
        ReportBandKind.ListFooter => "Pie de lista",
        _ => "Pie de página"
    };

    /// <summary>
    /// The QR code kind is reached only through the discard arm, so any element kind without its
    /// own arm is shown as "Código QR".
    /// </summary>
    public static string Element(ReportElementKind kind) => kind switch
    {
        ReportElementKind.Text => "Texto",
        ReportElementKind.Field => "Campo",
        ReportElementKind.Total => "Total",
        ReportElementKind.Image => "Imagen",
        ReportElementKind.Line => "Línea",
        ReportElementKind.Box => "Rectángulo",
        ReportElementKind.Barcode => "Código de barras",
        _ => "Código QR"
    };

    /// <summary>
    /// Sum is the fallback label, so every aggregate other than Count, Average, Min and Max reads
    /// "Suma".
    /// </summary>
    public static string Aggregate(ReportAggregate a) => a switch
    {
        ReportAggregate.Count => "Conteo",
        ReportAggregate.Average => "Promedio",
        ReportAggregate.Min => "Mínimo",
        ReportAggregate.Max => "Máximo",
        _ => "Suma"
    };

    /// <summary>
    /// Automatic is the fallback label, so any format without an explicit arm is shown as
    /// "Automático".
    /// </summary>
    public static string Format(ReportFormat f) => f switch
    {
        ReportFormat.Text => "Texto",
        ReportFormat.Money => "Dinero ($ 1.234)",
        ReportFormat.Number => "Número (1.234)",
        ReportFormat.Decimal2 => "Número con 2 decimales",
        ReportFormat.Date => "Fecha (dd/mm/aaaa)",
        ReportFormat.DateTime => "Fecha y hora",
        ReportFormat.Percent => "Porcentaje",
        _ => "Automático"
    };

    /// <summary>
    /// Letter is the fallback label, which matches ReportLayout.PageMm, where any size without its
    /// own arm also gets the Letter sheet of 215.9 by 279.4 mm.
    /// </summary>
    public static string PageSize(ReportPageSize p) => p switch
    {
        ReportPageSize.Legal => "Oficio",
        ReportPageSize.A4 => "A4",
        ReportPageSize.HalfLetter => "Media carta",
        ReportPageSize.Roll80 => "Rollo de 80 mm",
        ReportPageSize.Roll58 => "Rollo de 58 mm",
        ReportPageSize.Custom => "Etiqueta (medida libre)",
        _ => "Carta"
    };

    /// <summary>Variables de página que el módulo sustituye al dibujar.</summary>
    public static readonly IReadOnlyList<(string Token, string Meaning)> Variables =
    [
        ("[Página]", "Número de la hoja"),
        ("[Páginas]", "Total de hojas"),
        ("[Negocio]", "Nombre del negocio"),
        ("[NIT]", "NIT del negocio"),
        ("[Reporte]", "Nombre de esta plantilla"),
        ("[Desde]", "Fecha inicial del filtro"),
        ("[Hasta]", "Fecha final del filtro"),
        ("[Fecha]", "Fecha de impresión"),
        ("[Hora]", "Hora de impresión")
    ];
}
