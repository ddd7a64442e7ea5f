namespace Lanverex.Application.Reporting.Documents;

using System.Text.Json;

using Microsoft.Extensions.Logging;

using Lanverex.Contracts;
using Lanverex.Reporting;

/// <summary>
/// Las etiquetas y los habladores dibujados en lugar del formato fijo de la impresora de
/// etiquetas: el mismo lienzo en pantalla, en el visor muestra y en la etiqueta de verdad.
/// </summary>
public sealed class LabelDocuments(
    DesignedDocuments designed, ProductLabelLoader loader, IReportPdfWriter pdf,
    ILogger<LabelDocuments> log)
{
    /// <summary>Las etiquetas pedidas, o <c>null</c> sin diseño fijado o si falla el dibujo.</summary>
    public async Task<IReadOnlyList<DesignedLabel>?> TryImagesAsync(LabelRequest r,
        CancellationToken ct = default)
    {
        var d = await DesignAsync("etiqueta-producto", ct);
        if (d is null) return null;

        // Cancellation and AppException reach the caller; any other failure returns null so the
        // classic format prints.
        try
        {
            var rows = await loader.LoadAsync(Items(r), r.PriceListId, r.ShowPrice,
                ProductLabelFields.UsesPhoto(d.Value.Layout), ct);
            var info = await designed.RunInfoAsync(d.Value.Template.Name, ct);

            var labels = new List<DesignedLabel>();
            foreach (var p in rows)
            {
                // Each product is built alone so its images can carry that product's copy count
                // instead of being repeated.
                foreach (var image in ReportRasterWriter.Write(
                    ReportEngine.Build(d.Value.Layout, ProductLabelFields.Schema.BuildRows([p]), info)))
                    labels.Add(new DesignedLabel(image, p.Copies));
            }
            // With no rows this is an empty list, not null, so the classic format is not used.
            return labels;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AppException)
        {
            // el diseño no pudo dibujarse: mejor la etiqueta clásica que ninguna
            log.LogError(ex, "No se pudo dibujar el diseño {Template} de la etiqueta; sale con el formato clásico.",
                d.Value.Template.Name);
            return null;
        }
    }

    /// <summary>
    /// Toda la tanda de etiquetas dibujadas en una sola hoja para el visor, o
    /// <c>null</c> sin diseño fijado o si falla el dibujo.
    /// </summary>
    public async Task<byte[]?> TryPdfAsync(LabelRequest r, CancellationToken ct = default)
    {
        var d = await DesignAsync("etiqueta-producto", ct);
        if (d is null) return null;

        try
        {
            var rows = await loader.LoadAsync(Items(r), r.PriceListId, r.ShowPrice,
                ProductLabelFields.UsesPhoto(d.Value.Layout), ct);
            var info = await designed.RunInfoAsync(d.Value.Template.Name, ct);

            var pages = new List<ReportPageOut>();
            ReportDocument? shape = null;
            foreach (var p in rows)
            {
                var doc = ReportEngine.Build(d.Value.Layout, ProductLabelFields.Schema.BuildRows([p]), info);
                shape = doc;
                // Copies repeat the product's pages, e.g. 2 pages × 3 copies gives 6 pages.
                for (var i = 0; i < p.Copies; i++) pages.AddRange(doc.Pages);
            }
            // No rows means nothing to print, so it returns null rather than an empty PDF.
            if (shape is null) return null;
            // Page size comes from the last product built.
            return pdf.Write(new ReportDocument(shape.PageWidth, shape.PageHeight, pages));
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AppException)
        {
            log.LogError(ex, "No se pudo dibujar el diseño {Template} de la etiqueta en PDF.",
                d.Value.Template.Name);
            return null;
        }
    }

    /// <summary>
    /// Todos los habladores de los productos pedidos en una sola hoja para el visor, o
    /// <c>null</c> sin diseño fijado o si falla el dibujo.
    /// </summary>
    public async Task<byte[]?> TryShelfTagsPdfAsync(IReadOnlyList<Guid> ids, Guid? priceListId,
        CancellationToken ct = default)
    {
        var d = await DesignAsync("hablador", ct);
        if (d is null) return null;

        try
        {
            // Duplicate ids collapse to one tag each, and the price is always shown.
            var rows = await loader.LoadAsync(ids.Distinct().Select(id => new LabelItemInput(id, 1)).ToList(),
                priceListId, showPrice: true, ProductLabelFields.UsesPhoto(d.Value.Layout), ct);

            // Unlike labels, all tags go through one build, sorted by name in the current culture
            // ignoring case.
            var data = ProductLabelFields.Schema.BuildRows(rows.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase));
            return pdf.Write(ReportEngine.Build(d.Value.Layout, data, await designed.RunInfoAsync(d.Value.Template.Name, ct)));
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AppException)
        {
            log.LogError(ex, "No se pudo dibujar el diseño {Template} de los habladores; salen con el formato clásico.",
                d.Value.Template.Name);
            return null;
        }
    }

    /// <summary>
    /// Items with zero or negative copies are dropped before loading.
    /// </summary>
    private static List<LabelItemInput> Items(LabelRequest r) =>
        r.Items.Where(i => i.Copies > 0).ToList();

    /// <summary>El diseño fijado, solo si su formato encaja con el papel; si no, nada que usar.</summary>
    private async Task<(Lanverex.Domain.Common.ReportTemplate Template, ReportLayout Layout)?> DesignAsync(
        string kind, CancellationToken ct)
    {
        var t = await designed.AssignedAsync(kind, null, ct);
        if (t is null || PrintDocumentKinds.Find(kind) is not { } doc) return null;
        // Only templates built from the label or shelf-tag source are used; any other source
        // returns null.
        if (!string.Equals(t.SourceKey, "doc:etiqueta", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(t.SourceKey, "doc:hablador", StringComparison.OrdinalIgnoreCase)) return null;

        try
        {
            // el formato tiene que ser uno que la impresora sepa cargar: uno raro se imprime clásico
            var layout = ReportLayout.FromJson(t.LayoutJson);
            return doc.Accepts(layout.PageSize) ? (t, layout) : null;
        }
        catch (JsonException ex)
        {
            // Only malformed JSON falls back here; other exceptions propagate.
            log.LogError(ex, "El diseño {Template} está dañado; sale con el formato clásico.", t.Name);
            return null;
        }
    }
}
