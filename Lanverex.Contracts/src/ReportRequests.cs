/*
 * Request records for rendering a report, either from a template id or source key with a layout,
 * or from a report key alone.
 */
namespace Lanverex.Contracts;

public sealed record RenderReportRequest(
    Guid? TemplateId,
    string? SourceKey,
    ReportLayout Layout,
    DateOnly? From,
    DateOnly? To,
    IReadOnlyDictionary<string, string>? Filters = null);

public sealed record RenderAssignedReportRequest(
    string ReportKey,
    DateOnly? From,
    DateOnly? To,
    IReadOnlyDictionary<string, string>? Filters = null);
