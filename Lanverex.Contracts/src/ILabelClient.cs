/*
 * Declares the contract for product labels, shelf tags and scale PLU export. Labels come either as
 * a LabelJobDto or as raw preview bytes, and shelf tags come either as DTOs or as a PDF.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Etiquetas de productos, habladores de góndola y exportación de PLU para básculas.</summary>
public interface ILabelClient
{
    Task<LabelJobDto> BuildLabelsAsync(LabelRequest request, CancellationToken ct = default);

    /// <summary>
    /// Takes an explicit list of product ids. The price list is optional.
    /// </summary>
    Task<IReadOnlyList<ShelfTagDto>> GetShelfTagsAsync(IReadOnlyList<Guid> productIds, Guid? priceListId = null, CancellationToken ct = default);

    Task<ScalePluExportDto> ExportScalePluAsync(CancellationToken ct = default);

    /// <summary>
    /// Uses the same LabelRequest as BuildLabelsAsync but returns raw bytes.
    /// </summary>
    Task<byte[]> PreviewLabelsAsync(LabelRequest request, CancellationToken ct = default);

    /// <summary>
    /// Byte form of GetShelfTagsAsync, with the same parameters.
    /// </summary>
    Task<byte[]> GetShelfTagsPdfAsync(IReadOnlyList<Guid> productIds, Guid? priceListId = null, CancellationToken ct = default);
}
