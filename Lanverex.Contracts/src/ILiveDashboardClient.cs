using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Tablero de ventas en vivo del local y de la cadena.</summary>
public interface ILiveDashboardClient
{
    /// <summary>
    /// scope comes after ct and defaults to null, so it must be passed by name.
    /// </summary>
    Task<LiveDashboardDto> GetLiveDashboardAsync(CancellationToken ct = default, SalesScope? scope = null);

    Task<ChainDashboardDto> GetChainDashboardAsync(CancellationToken ct = default);
}
