namespace Lanverex.Contracts;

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
