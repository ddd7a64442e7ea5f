/*
 * Covers document messaging: reading and saving its settings, listing the available channels,
 * sending a sale's document and sending a test message.
 */
namespace Lanverex.Client;

using Lanverex.Contracts;
using System.Net.Http;

public sealed partial class LanverexApiClient
{
    // ----- Mensajería (envío de documentos) -----------------------

    public Task<MessagingSettingsDto> GetMessagingSettingsAsync(CancellationToken ct = default)
        => GetAsync<MessagingSettingsDto>($"{ApiBasePath}/settings/messaging", ct);

    /// <summary>
    /// Saving uses PUT on the same route that GetMessagingSettingsAsync reads, and returns a
    /// MessagingSettingsDto.
    /// </summary>
    public Task<MessagingSettingsDto> SaveMessagingSettingsAsync(SaveMessagingSettingsRequest r, CancellationToken ct = default)
        => SendAsync<MessagingSettingsDto>(HttpMethod.Put, $"{ApiBasePath}/settings/messaging", r, ct);

    public Task<MessagingChannelsDto> GetMessagingChannelsAsync(CancellationToken ct = default)
        => GetAsync<MessagingChannelsDto>($"{ApiBasePath}/messaging/channels", ct);

    public Task<SendResultDto> SendSaleAsync(Guid saleId, SendDocumentRequest r, CancellationToken ct = default)
        => SendAsync<SendResultDto>(HttpMethod.Post, $"{ApiBasePath}/sales/{saleId}/send", r, ct);

    /// <summary>
    /// Takes the same SendDocumentRequest as SendSaleAsync but posts it under the settings route
    /// with no sale id.
    /// </summary>
    public Task<SendResultDto> TestMessagingAsync(SendDocumentRequest r, CancellationToken ct = default)
        => SendAsync<SendResultDto>(HttpMethod.Post, $"{ApiBasePath}/settings/messaging/test", r, ct);
}
