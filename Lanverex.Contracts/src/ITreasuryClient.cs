namespace Lanverex.Contracts;

/// <summary>Tesorería — pago a proveedores, liquidación de tarjetas, la retención sufrida
/// y anular documentos de tesorería. Validaciones en el server — aquí sólo el acceso.</summary>
public interface ITreasuryClient
{
    /// <summary>Documentos de tesorería en el rango, anulables directo desde el visor.</summary>
    Task<IReadOnlyList<TreasuryDocumentDto>> GetTreasuryDocumentsAsync(DateOnly? from, DateOnly? to,
        CancellationToken ct = default);

    /// <summary>
    /// Liability balances take no period.
    /// </summary>
    Task<IReadOnlyList<LiabilityBalanceDto>> GetLiabilityBalancesAsync(CancellationToken ct = default);

    /// <summary>
    /// Payments, retentions suffered and settlements each return the created TreasuryDocumentDto,
    /// which GetTreasuryDocumentsAsync then lists.
    /// </summary>
    Task<TreasuryDocumentDto> PayLiabilitiesAsync(LiabilityPaymentRequest request,
        CancellationToken ct = default);

    Task<TreasuryDocumentDto> RegisterRetentionSufferedAsync(RetentionSufferedRequest request,
        CancellationToken ct = default);

    /// <summary>Liquidación de tarjeta.</summary>
    Task<TreasuryDocumentDto> RegisterCardSettlementAsync(CardSettlementRequest request,
        CancellationToken ct = default);

    /// <summary>
    /// Voiding requires a VoidTreasuryRequest and returns the affected document.
    /// </summary>
    Task<TreasuryDocumentDto> VoidTreasuryDocumentAsync(Guid id, VoidTreasuryRequest request,
        CancellationToken ct = default);
}
