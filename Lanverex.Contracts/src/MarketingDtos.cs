using System;

namespace Lanverex.Contracts;

/// <summary>Input for sending a marketing campaign through the chosen
/// <paramref name="Channel"/> to the chosen <paramref name="Audience"/>.</summary>
public sealed record SendCampaignRequest(
    string Name,
    string Subject,
    string Body,
    CampaignChannelKind Channel,
    CampaignAudienceKind Audience,
    int RecentDays = 90,
    string? WhatsAppTemplate = null);

/// <summary>Loaded Campaign row with its recipient count and the
/// Sent and Failed counters.</summary>
public sealed record CampaignDto(
    Guid Id,
    string Name,
    string Subject,
    CampaignChannelKind Channel,
    CampaignAudienceKind Audience,
    int RecentDays,
    DateTime CreatedUtc,
    int Recipients,
    int Sent,
    int Failed,
    string? LastError);
