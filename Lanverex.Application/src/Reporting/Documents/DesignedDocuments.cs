using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Los documentos impresos diseñables, todos por el mismo patrón. Cada uno
/// es una fuente de documento; si su documento tiene un diseño asignado
/// sale dibujado por el diseñador, si no lo hace el renderizador clásico.
/// </summary>
public sealed class DesignedDocuments(IDataStore data, IServiceProvider services,
    ReferenceData reference, IReportPdfWriter pdf, IClock clock, ILogger<DesignedDocuments> log)
{
    private IDataStore _data = data;
    private IServiceProvider _services = services;
    private ReferenceData _reference = reference;
    private IReportPdfWriter _pdf = pdf;
    private IClock _clock = clock;
    private ILogger<DesignedDocuments> _log = log;

    /// <summary>
    /// The sources are resolved from the container on first use and kept for this instance's
    /// lifetime.
    /// </summary>
    private IReadOnlyList<IDocumentSource>? _sources;

    private IReadOnlyList<IDocumentSource> sources => _sources ??= [.. _services.GetServices<IDocumentSource>()];
    private ReportTemplateCatalog catalog => _services.GetRequiredService<ReportTemplateCatalog>();

    /// <summary>La fuente de documento de una clave, o <c>null</c>.</summary>
    public IDocumentSource? Source(string key)
        => sources.FirstOrDefault(s => string.Equals(s.Info.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Todas las fuentes de documento, para el diseñador.</summary>
    public IReadOnlyList<IDocumentSource> All => sources;

    /// <summary>
    /// El diseño asignado a un tipo y un local: el del local, o el
    /// general; restaurado cuando el documento es de fábrica, sin retocar y
    /// ha cambiado en una versión nueva.
    /// </summary>
    public async Task<ReportTemplate?> AssignedAsync(string kind, Guid? siteId, CancellationToken ct = default)
    {
        var rows = await _data.ListAsync<DocumentDesign>(_data.Query<DocumentDesign>()
            .Where(d => d.Kind == kind && (d.SiteId == siteId || d.SiteId == null)), ct);
        // A row for the site wins over the general row (SiteId null). If several rows match, the
        // first one returned is used.
        var row = rows.FirstOrDefault(r => r.SiteId == siteId) ?? rows.FirstOrDefault(r => r.SiteId == null);
        if (row is null)
        {
            return null;
        }

        // Deleted templates are excluded, so an assignment that points to one yields null and the
        // classic layout prints.
        var template = await _data.FirstOrDefaultAsync(_data.Query<ReportTemplate>()
            .Where(t => t.Id == row.TemplateId && t.DeletedUtc == null), ct);
        // A restore needs three things: a known factory key, a catalog hash that differs from the
        // stored one, and no user edits. Edited factory templates keep their edits across
        // versions. Restore runs before the template is returned.
        if (template is { FactoryKey: { } key } && catalog.Designs.TryGetValue(key, out var factory)
            && factory.Hash != template.FactoryHash && !ReportTemplateCatalog.IsModified(template))
        {
            catalog.Restore(template);
        }

        return template;
    }

    /// <summary>
    /// La impresión diseñada de un documento, o <c>null</c> si no hay
    /// diseño asignado, el tamaño no cuadra o el diseñador falla.
    /// <paramref name="openDrawer"/> abre la caja (el cobro, no la
    /// reimpresión).
    /// </summary>
    public async Task<PrintDocumentDto?> TryPrintAsync(string kind, Guid id, Guid? siteId, string title,
        CancellationToken ct = default, DocumentLoadOptions? options = null, bool openDrawer = false)
    {
        // An unknown kind returns null, so the caller prints the classic layout.
        var info = PrintDocumentKinds.Find(kind);
        if (info is null)
        {
            return null;
        }

        var template = await AssignedAsync(kind, siteId, ct);
        if (template is null)
        {
            return null;
        }

        try
        {
            var layout = ReportLayout.FromJson(template.LayoutJson);
            var source = Source(template.SourceKey);
            // A design whose page size this kind does not accept falls back instead of printing at
            // the wrong size.
            if (source is null || !info.Accepts(layout.PageSize))
            {
                return null;
            }

            var data = await source.LoadAsync(id, options ?? new DocumentLoadOptions(), ct);
            return data is null ? null : ToPrint(ReportEngine.Build(layout, data, await RunInfoAsync(template.Name, ct)), title, openDrawer);
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AppException)
        {
            _log.LogError(ex, "No se pudo dibujar el diseño {Template} del documento {Kind}; sale con el diseño clásico.", template.Name, kind);
            return null;
        }
    }

    /// <summary>El documento diseñado en PDF, o <c>null</c> si no hay diseño.</summary>
    public async Task<byte[]?> TryPdfAsync(string kind, Guid id, Guid? siteId,
        CancellationToken ct = default, DocumentLoadOptions? options = null)
    {
        // The PDF path skips the kind lookup and the page-size check that printing does.
        var template = await AssignedAsync(kind, siteId, ct);
        if (template is null)
        {
            return null;
        }

        try
        {
            var layout = ReportLayout.FromJson(template.LayoutJson);
            var source = Source(template.SourceKey);
            if (source is null)
            {
                return null;
            }

            var data = await source.LoadAsync(id, options ?? new DocumentLoadOptions(), ct);
            return data is null ? null : _pdf.Write(ReportEngine.Build(layout, data, await RunInfoAsync(template.Name, ct)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AppException)
        {
            _log.LogError(ex, "No se pudo dibujar el diseño {Template} del documento {Kind} en PDF.", template.Name, kind);
            return null;
        }
    }

    /// <summary>
    /// Los datos que ve el diseñador: el documento de un número si lo hay,
    /// o la muestra. El fallo lo cuenta el llamador.
    /// </summary>
    public async Task<(ReportDataSet Data, bool IsReal)> PreviewDataAsync(
        IDocumentSource source, string? number, CancellationToken ct)
    {
        // A blank number, or one that finds nothing, skips this branch.
        if (await source.FindAsync(number, ct) is { } id
            && await source.LoadAsync(id, new DocumentLoadOptions(), ct) is { } real)
        {
            return (real, true);
        }

        // A number was given but nothing was found or loaded: this reports NotFound instead of
        // quietly showing the sample.
        if (!string.IsNullOrWhiteSpace(number))
        {
            throw new AppException(AppErrorKind.NotFound, "design.document", $"No se encontró el documento {number.Trim()}.");
        }

        return (source.Sample(), false);
    }

    /// <summary>El rótulo y la ruta del logo, los que toda ruta usa para dibujar.</summary>
    public async Task<ReportRunInfo> RunInfoAsync(string name, CancellationToken ct)
    {
        var business = await _reference.BusinessAsync(ct);
        // The trade name is preferred over the legal name. The run time is the business's local
        // time.
        return new(business.TradeName ?? business.Name, business.TaxId, name, null, null,
            _clock.ToLocal(_clock.UtcNow, business.TimeZoneId), _reference.BusinessLogo(business));
    }

    /// <summary>
    /// El documento ya dibujado llevado a la impresión: el mismo raster que
    /// el de los informes. <paramref name="openDrawer"/> abre la caja, la
    /// señal del cobro.
    /// </summary>
    public static PrintDocumentDto ToPrint(ReportDocument document, string title, bool openDrawer)
        => ReportRasterWriter.ToPrint(document, title, openDrawer);
}
