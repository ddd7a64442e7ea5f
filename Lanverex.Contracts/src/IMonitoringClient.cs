using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Salud del servidor y la operación (P3.25): SQL, espacio, respaldos, cola de eventos, memoria
/// y una prueba real de restauración. Lo consume la SPA (api/admin/health) y el dueño (MAUI).
/// </summary>
public interface IMonitoringClient
{
    Task<SystemHealthDto> GetHealthAsync(CancellationToken ct = default);

    /// <summary>Restaura el último respaldo en una base temporal y la borra; devuelve la salud fresca.</summary>
    Task<SystemHealthDto> RunRestoreTestAsync(CancellationToken ct = default);

    Task<OwnerAlertsDto> GetOwnerAlertsAsync(CancellationToken ct = default);

    /// <summary>
    /// The whole OwnerAlertsDto is sent and the saved copy is returned. The test call below relies
    /// on what this stores.
    /// </summary>
    Task<OwnerAlertsDto> SaveOwnerAlertsAsync(OwnerAlertsDto request, CancellationToken ct = default);

    /// <summary>Envía la prueba a los correos guardados; no toca lo ya guardado.</summary>
    Task<SendResultDto> TestOwnerAlertsAsync(CancellationToken ct = default);
}
