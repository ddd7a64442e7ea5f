namespace Lanverex.Contracts;

/// <summary>Datos del emisor y el mensaje del ticket, colectivos y retenciones — todo
/// menos el perfil de empresa de <c>BusinessSettings</c>, que es el otro tab de la misma
/// pantalla. Misma interfaz en modo local y servidor.</summary>
public interface ITaxSettingsClient
{
    Task<PartySettingsDto> GetPartySettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// Save methods return the stored settings, which replace the caller's copy.
    /// </summary>
    Task<PartySettingsDto> SavePartySettingsAsync(PartySettingsDto settings, CancellationToken ct = default);

    Task<TaxDefaultsDto> GetTaxDefaultsAsync(CancellationToken ct = default);
    Task<TaxDefaultsDto> SaveTaxDefaultsAsync(TaxDefaultsDto settings, CancellationToken ct = default);

    /// <summary>
    /// Same RetentionDto and SaveRetentionRequest types as the retentions contract. Save takes a
    /// nullable id.
    /// </summary>
    Task<IReadOnlyList<RetentionDto>> GetRetentionsAsync(CancellationToken ct = default);
    Task<RetentionDto> SaveRetentionAsync(Guid? id, SaveRetentionRequest request, CancellationToken ct = default);
}
