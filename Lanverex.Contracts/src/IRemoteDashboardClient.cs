/*
 * Every call, including disable and push, returns a RemoteDashboardDto, so callers get the
 * resulting dashboard state without a follow-up read.
 */
namespace Lanverex.Contracts;

/// <summary>Tablero remoto — configuración, desactivación y envío manual de los datos.</summary>
public interface IRemoteDashboardClient
{
    Task<RemoteDashboardDto> GetRemoteDashboardAsync(CancellationToken ct = default);
    Task<RemoteDashboardDto> SaveRemoteDashboardAsync(SaveRemoteDashboardRequest request, CancellationToken ct = default);
    Task<RemoteDashboardDto> DisableRemoteDashboardAsync(CancellationToken ct = default);
    Task<RemoteDashboardDto> PushRemoteDashboardAsync(CancellationToken ct = default);
}
