/*
 * Carries a single public code string for joining a campaign.
 */
namespace Lanverex.Contracts;

public sealed record JoinCampaignRequest(string PublicCode);
