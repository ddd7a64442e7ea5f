/*
 * Calls the label endpoints: JSON label jobs, shelf-tag data and the scale PLU export, plus two
 * calls that return raw bytes for previews and shelf-tag PDFs, and a POS draft call that sets
 * serials on a line.
 */
namespace Lanverex.Client;

using Lanverex.Contracts;
using System.Net.Http;

public sealed partial class LanverexApiClient
{
    /// <summary>Etiquetas.</summary>
    public Task<LabelJobDto> BuildLabelsAsync(LabelRequest r, CancellationToken ct = default)
        => SendAsync<LabelJobDto>(HttpMethod.Post, $"{ApiBasePath}/labels", r, ct);

    /// <summary>Datos de las etiquetas de góndola.</summary>
    public Task<IReadOnlyList<ShelfTagDto>> GetShelfTagsAsync(
        IReadOnlyList<Guid> productIds, Guid? priceListId = null, CancellationToken ct = default)
        => SendAsync<IReadOnlyList<ShelfTagDto>>(HttpMethod.Post, $"{ApiBasePath}/labels/shelf-tags",
            new ShelfTagsRequest(productIds, priceListId), ct);

    public Task<ScalePluExportDto> ExportScalePluAsync(CancellationToken ct = default)
        => GetAsync<ScalePluExportDto>($"{ApiBasePath}/labels/scale-plu", ct);

    /// <summary>Contenido crudo de la vista previa (sin envoltura JSON).</summary>
    public async Task<byte[]> PreviewLabelsAsync(LabelRequest r, CancellationToken ct = default)
    {
        // Goes through SendCoreAsync instead of SendAsync so the body is read as raw bytes; the
        // using declaration disposes the response only after ReadAsByteArrayAsync has completed.
        using var response = await SendCoreAsync(HttpMethod.Post, $"{ApiBasePath}/labels/preview", r, ct, false);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<byte[]> GetShelfTagsPdfAsync(
        IReadOnlyList<Guid> productIds, Guid? priceListId = null, CancellationToken ct = default)
    {
        // Builds the same ShelfTagsRequest as GetShelfTagsAsync but returns the PDF bytes from the
        // response instead of deserialized tag rows.
        using var response = await SendCoreAsync(HttpMethod.Post, $"{ApiBasePath}/labels/shelf-tags/pdf",
            new ShelfTagsRequest(productIds, priceListId), ct, false);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Addresses one line of a POS draft by both ids and returns the whole DraftDto.
    /// </summary>
    public Task<DraftDto> SetSerialsAsync(Guid draftId, Guid lineId, SetSerialsRequest r, CancellationToken ct = default)
        => SendAsync<DraftDto>(HttpMethod.Put, $"{ApiBasePath}/pos/draft/{draftId}/lines/{lineId}/serials", r, ct);
}
