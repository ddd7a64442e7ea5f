using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// The result may be null, so callers must handle a missing PDF.
/// </summary>
public interface IDesignedDocumentsClient
{
    /// <summary>
    /// PDF de un documento compuesto con su diseño, por tipo e id.
    /// </summary>
    Task<byte[]?> GetDesignedDocumentPdfAsync(string kind, System.Guid id,
        CancellationToken ct = default);
}
