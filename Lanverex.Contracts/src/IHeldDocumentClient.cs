namespace Lanverex.Contracts;

/// <summary>
/// Documentos guardados: documentos que el cajero nombra, deja a un lado y
/// retoma después.
/// </summary>
public interface IHeldDocumentClient
{
    /// <summary>
    /// Lista de documentos guardados. Con <paramref name="kind"/> nulo no se
    /// filtra por tipo.
    /// </summary>
    Task<IReadOnlyList<HeldDocumentDto>> GetHeldDocumentsAsync(
        HeldDocumentKind? kind, CancellationToken ct = default);

    /// <summary>Detalle del documento.</summary>
    Task<HeldDocumentDto> GetHeldDocumentAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Crea o actualiza. <paramref name="id"/> nulo es un documento nuevo.
    /// </summary>
    Task<HeldDocumentDto> SaveHeldDocumentAsync(Guid? id, SaveHeldDocumentRequest request,
        CancellationToken ct = default);

    /// <summary>Elimina el documento.</summary>
    Task DeleteHeldDocumentAsync(Guid id, CancellationToken ct = default);
}
