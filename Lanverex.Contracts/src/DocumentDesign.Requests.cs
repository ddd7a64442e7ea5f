namespace Lanverex.Contracts;

/// <summary>Vista previa de un documento.</summary>
public sealed record PreviewDocumentRequest(
    Guid? TemplateId,
    string? SourceKey,
    ReportLayout? Layout,
    string? Number);
