using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Publicidad del PDV: avisos que la API sirve a las pantallas.
/// </summary>
public interface IDisplayAdsClient
{
    /// <summary>Lista de avisos para el gestor.</summary>
    Task<IReadOnlyList<DisplayAdDto>> GetDisplayAdsAsync(CancellationToken ct = default);

    /// <summary>Sube el archivo y crea el aviso con esos datos, en un solo paso.</summary>
    Task<DisplayAdDto> UploadDisplayAdAsync(Stream content, string fileName, SaveDisplayAdRequest request,
        CancellationToken ct = default);
    /// <summary>
    /// Saving takes an existing id. New ads are created only by UploadDisplayAdAsync.
    /// </summary>
    Task<DisplayAdDto> SaveDisplayAdAsync(Guid id, SaveDisplayAdRequest request, CancellationToken ct = default);
    /// <summary>
    /// Returns the whole list after reordering, so the caller can replace its copy.
    /// </summary>
    Task<IReadOnlyList<DisplayAdDto>> ReorderDisplayAdsAsync(ReorderDisplayAdsRequest request,
        CancellationToken ct = default);

    /// <summary>Lista de reproducción para una caja.</summary>
    Task<DisplayPlaylistDto> GetDisplayPlaylistAsync(Guid? registerId, CancellationToken ct = default);

    /// <summary>URL del archivo con un cache-buster.</summary>
    string DisplayAdFileUrl(Guid id, string? version);
}
