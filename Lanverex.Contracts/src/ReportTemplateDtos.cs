namespace Lanverex.Contracts;

/// <summary>Resumen de un diseño para la lista.</summary>
public sealed record ReportTemplateSummaryDto(
    Guid       Id,
    string     Name,
    string?    Description,
    string     SourceKey,
    string?    SourceName,
    DateTime   CreatedUtc,
    DateTime   UpdatedUtc,
    ReportFactoryInfo?   Factory = null,
    ReportPageSize       PageSize = ReportPageSize.Letter,   // cabecera de página (solo informes)
    bool                 IsDocument = false,                 // no pertenece a un origen de legajos
    int                  AssignedCount = 0);                 // legajos que lo tienen propio

/// <summary>Diseño completo: layout incluido.</summary>
public sealed record ReportTemplateDto(
    Guid   Id,
    string Name,
    string Description,
    string SourceKey,
    ReportLayout Layout,
    DateTime CreatedUtc,
    DateTime UpdatedUtc,
    ReportFactoryInfo? Factory = null);

/// <summary>
/// Archivo de diseño exportable (.nxdiseno): un diseño autocontenido para compartir entre
/// instalaciones. Sin <c>Id</c> de base.
/// <para>
/// Los campos <see cref="FactoryKey"/> / <see cref="FactoryVersion"/> identifican la fábrica
/// con la que el diseño fue construido. No forman parte del layout: son metadatos de
/// trazabilidad, opcionales (<c>null</c> y <c>0</c> por defecto).
/// </para>
/// </summary>
public sealed record ReportTemplateFile(
    string Format, int FormatVersion, string Name, string? Description, string SourceKey,
    ReportLayout Layout, DateTime ExportedUtc,
    string? FactoryKey = null,
    int FactoryVersion = 0)
{
    /// <summary>
    /// Intended value of Format in exported files; files written under an earlier name keep that
    /// older Format string.
    /// </summary>
    public const string FormatName     = "lanverex-diseno";
    /// <summary>
    /// Intended value of FormatVersion; raising it does not change files already exported with 1.
    /// </summary>
    public const int    CurrentVersion = 1;
    /// <summary>
    /// Extension keeps its leading dot, so it can be appended to a file name as is: "plantilla" +
    /// Extension gives "plantilla.nxdiseno".
    /// </summary>
    public const string Extension      = ".nxdiseno";
}
