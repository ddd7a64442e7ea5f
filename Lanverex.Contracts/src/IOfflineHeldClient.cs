using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Ventas emergentes del servidor paralelo que no se subieron en caja (P3.26): listar,
/// reintentar la subida normal o marcar una conciliación.
/// </summary>
public interface IOfflineHeldClient
{
    /// <summary>Por defecto solo las pendientes; <paramref name="includeResolved"/> trae también las ya conciliadas.</summary>
    Task<IReadOnlyList<OfflineHeldSaleDto>> GetOfflineHeldAsync(bool includeResolved = false, CancellationToken ct = default);

    /// <summary>Reintenta la subida normal.</summary>
    Task<OfflineHeldSaleDto> RetryOfflineHeldAsync(Guid id, CancellationToken ct = default);

    /// <summary>Marca la conciliación de una venta retenida.</summary>
    Task<OfflineHeldSaleDto> ResolveOfflineHeldAsync(Guid id, ResolveOfflineHeldRequest request, CancellationToken ct = default);
}
