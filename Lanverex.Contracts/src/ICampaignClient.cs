/*
 * Declares the campaign calls: list campaigns, preview an int count for a channel, audience and
 * recent-day window, and send a campaign from a request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Campañas de clientes y promociones para el PDV.</summary>
public interface ICampaignClient
{
    Task<IReadOnlyList<CampaignDto>> GetCampaignsAsync(CancellationToken ct = default);
    Task<int> PreviewCampaignAsync(CampaignChannelKind channel, CampaignAudienceKind audience,
        int recentDays, CancellationToken ct = default);
    Task<CampaignDto> SendCampaignAsync(SendCampaignRequest request, CancellationToken ct = default);
}
