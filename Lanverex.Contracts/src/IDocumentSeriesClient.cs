using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Series de numeración de documentos y consulta del próximo número.
/// </summary>
public interface IDocumentSeriesClient
{
    /// <summary>Siguiente número que se asignaría, sin consumirlo.</summary>
    Task<NextNumberDto> PeekDocumentNumberAsync(NumberedDocument kind, CancellationToken ct = default);

    /// <summary>Las series con su estado.</summary>
    Task<IReadOnlyList<DocumentSeriesDto>> GetDocumentSeriesAsync(CancellationToken ct = default);

    /// <summary>Guarda los prefijos editables.</summary>
    Task<IReadOnlyList<DocumentSeriesDto>> SaveDocumentPrefixesAsync(SaveDocumentPrefixesRequest request,
        CancellationToken ct = default);
}
