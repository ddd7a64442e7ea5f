namespace Lanverex.Contracts;

// ─── Diseño de documento ────────────────────────────────────────────────
//
// Contratos para el panel de Configuración y la vista previa de reportes.

/// <summary>Una hoja de diseño, solo lectura.</summary>
public sealed record DocumentDesignDto(
    string Kind,
    string Name,
    string Group,
    ReportPageSize DefaultPage,
    Guid? SiteId,
    string? SiteName,
    Guid? TemplateId,
    string? TemplateName);

/// <summary>Asignar / borrar el ajuste de un documento.</summary>
public sealed record AssignDocumentDesignRequest(
    string Kind,
    Guid? SiteId,
    Guid? TemplateId);
