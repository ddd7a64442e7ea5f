namespace Lanverex.Contracts;

/// <summary>Corrección de una factura de compra — monetaria o documental, un tipo por
/// corrección.</summary>
/// <param name="Type">0=Monetaria, 1=Documental.</param>
/// <param name="Tax1Pct">Nuevo IVA de la compra.</param>
/// <param name="ComponentSide">0=Origen, 1=Destino.</param>
public record CorrectPurchaseRequest(int Type,
    Guid? Supplier, DateOnly? Date, string? RUC, int? SRITypeCode, string? SRISeries,
    string FieldObservations, string Observations, decimal Tax1Pct,
    bool ApplyDifferenceToAggregateCost, int ComponentSide);

/// <summary>Correcciones de facturas de compra — el origen a corregir, la corrección y su
/// historial.</summary>
public interface IPurchaseCorrectionClient
{
    /// <summary>
    /// Read this before correcting, to know the current values being corrected.
    /// </summary>
    Task<PurchaseCorrectionSourceDto> GetPurchaseCorrectionSourceAsync(Guid purchaseId, CancellationToken ct = default);

    /// <summary>
    /// A correction is either monetary (Type 0) or documental (Type 1), never both. It returns the
    /// purchase as it stands after the correction.
    /// </summary>
    Task<PurchaseDto> CorrectPurchaseAsync(Guid purchaseId, CorrectPurchaseRequest request, CancellationToken ct = default);

    /// <summary>
    /// Each applied correction stays in this history for the purchase.
    /// </summary>
    Task<IReadOnlyList<PurchaseCorrectionDto>> GetPurchaseCorrectionsAsync(Guid purchaseId, CancellationToken ct = default);
}
