/*
 * Antifraud contract: an options call, plus paged rows and a summary that both take the same
 * AntifraudQuery.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

public interface IAntifraudClient
{
    Task<AntifraudOptionsDto> GetAntifraudOptionsAsync(CancellationToken ct = default);
    Task<PagedResult<AntifraudRowDto>> QueryAntifraudAsync(AntifraudQuery query, CancellationToken ct = default);
    Task<AntifraudSummaryDto> GetAntifraudSummaryAsync(AntifraudQuery query, CancellationToken ct = default);
}
