/*
 * Declares advanced product catalog calls: kits, variant matrices and product images. Kit and
 * image changes return the product, and variant calls return the whole variant matrix. The image
 * URL builder is synchronous and may give null.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

public interface ICatalogAdvancedClient
{
    Task<ProductDto> SetKitAsync(Guid productId, KitRequest request, CancellationToken ct = default);
    Task<ProductDto> RemoveKitAsync(Guid productId, CancellationToken ct = default);

    Task<VariantMatrixDto> GetVariantsAsync(Guid templateId, CancellationToken ct = default);
    /// <summary>
    /// The matrix is set on a product id, while GetVariantsAsync reads by template id and
    /// UpdateVariantAsync edits a single variant id.
    /// </summary>
    Task<VariantMatrixDto> SetVariantMatrixAsync(Guid productId, VariantMatrixRequest request,
        CancellationToken ct = default);
    Task<VariantMatrixDto> UpdateVariantAsync(Guid variantId, UpdateVariantRequest request,
        CancellationToken ct = default);

    Task<ProductDto> UploadImageAsync(Guid productId, Stream content, string fileName,
        CancellationToken ct = default);
    Task<ProductDto> DeleteImageAsync(Guid productId, CancellationToken ct = default);
    /// <summary>URL del archivo con la versión como cache-buster.</summary>
    string? ImageUrl(Guid productId, string? version);
}
