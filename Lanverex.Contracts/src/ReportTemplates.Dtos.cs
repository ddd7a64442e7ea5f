namespace Lanverex.Contracts;

/// <summary>Guardar una plantilla de reporte.</summary>
public sealed record SaveReportTemplateRequest(
    string Name,
    string? Description,
    string SourceKey,
    ReportLayout Layout);

/// <summary>Crear una plantilla de reporte desde un borrador del asistente.</summary>
public sealed record CreateReportTemplateRequest(
    string Name,
    string? Description,
    string SourceKey,
    ReportPageSize PageSize,
    bool Landscape,
    IReadOnlyList<string> ColumnFields,
    string? GroupField);
