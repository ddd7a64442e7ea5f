/*
 * Lets the designer screens list data sources, manage report templates, render them to bytes and
 * assign designs to documents. Templates are addressed by Guid. Export yields a ReportTemplateFile
 * that import accepts back. A document preview comes either as bytes or as a PrintDocumentDto.
 */
namespace Lanverex.Contracts;

/// <summary>Cliente del diseñador visual de reportes.
/// Diseño y motor son independientes a propósito: diseñar no exige poder correr a producción.</summary>
public interface IReportDesignerClient
{
    Task<IReadOnlyList<ReportSourceDto>> GetReportSourcesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ReportTemplateSummaryDto>> GetReportTemplatesAsync(CancellationToken ct = default);
    Task<ReportTemplateDto> GetReportTemplateAsync(Guid id, CancellationToken ct = default);
    Task<ReportTemplateDto> CreateReportTemplateAsync(CreateReportTemplateRequest request, CancellationToken ct = default);
    Task<ReportTemplateDto> SaveReportTemplateAsync(Guid id, SaveReportTemplateRequest request, CancellationToken ct = default);
    Task<ReportTemplateDto> DuplicateReportTemplateAsync(Guid id, CancellationToken ct = default);
    Task DeleteReportTemplateAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes a request rather than a template id and returns the rendered output as raw bytes.
    /// </summary>
    Task<byte[]> RenderReportAsync(RenderReportRequest request, CancellationToken ct = default);
    Task<byte[]> PreviewDocumentAsync(PreviewDocumentRequest request, CancellationToken ct = default);
    /// <summary>
    /// Takes the same request type as PreviewDocumentAsync, but the result comes as a
    /// PrintDocumentDto instead of bytes.
    /// </summary>
    Task<PrintDocumentDto> PreviewDocumentPrintAsync(PreviewDocumentRequest request, CancellationToken ct = default);
    Task<ReportTemplateDto> RestoreFactoryReportTemplateAsync(Guid id, CancellationToken ct = default);
    Task<ReportTemplateFile> ExportReportTemplateAsync(Guid id, CancellationToken ct = default);
    Task<ReportTemplateDto> ImportReportTemplateAsync(ReportTemplateFile file, CancellationToken ct = default);
    Task<IReadOnlyList<DocumentDesignDto>> GetDocumentDesignsAsync(CancellationToken ct = default);
    Task AssignDocumentDesignAsync(AssignDocumentDesignRequest request, CancellationToken ct = default);
    /// <summary>
    /// Renders from an assignment request rather than from a template request as RenderReportAsync
    /// does.
    /// </summary>
    Task<byte[]> RenderAssignedReportAsync(RenderAssignedReportRequest request, CancellationToken ct = default);
}
