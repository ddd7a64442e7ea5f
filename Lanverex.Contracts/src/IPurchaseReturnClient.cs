namespace Lanverex.Contracts;

/// <summary>Devoluciones y notas de crédito al proveedor.</summary>
public interface IPurchaseReturnClient
{
    /// <summary>
    /// Every filter defaults to null. creditNotes is nullable, alongside the returns (NC-DV-) and
    /// supplier credit notes (NC-NC-) that PurchaseReturnDto covers.
    /// </summary>
    Task<IReadOnlyList<PurchaseReturnDto>> GetPurchaseReturnsAsync(string? search = null,
        DateOnly? from = null, DateOnly? to = null, bool? creditNotes = null, CancellationToken ct = default);

    Task<PurchaseReturnDto> GetPurchaseReturnAsync(Guid id, CancellationToken ct = default);

    /// <summary>Compras que se pueden devolver, por texto y opcionalmente por proveedor.</summary>
    Task<IReadOnlyList<PurchaseDto>> SearchPurchasesAsync(string text, Guid? supplierId = null, int take = 20,
        CancellationToken ct = default);

    Task<PurchaseDto> GetPurchaseForReturnAsync(Guid purchaseId, CancellationToken ct = default);

    /// <summary>
    /// This returns a ReturnablePurchaseDto, a different shape from the PurchaseDto returned by
    /// GetPurchaseForReturnAsync for the same id.
    /// </summary>
    Task<ReturnablePurchaseDto> GetReturnablePurchaseAsync(Guid purchaseId, CancellationToken ct = default);

    /// <summary>Siguiente número de devolución, sin reservarlo.</summary>
    Task<string> PeekPurchaseReturnNumberAsync(CancellationToken ct = default);

    /// <summary>
    /// The number shown by PeekPurchaseReturnNumberAsync is not reserved, so the created return may
    /// get a different number.
    /// </summary>
    Task<PurchaseReturnDto> CreatePurchaseReturnAsync(CreatePurchaseReturnRequest request, CancellationToken ct = default);

    /// <summary>
    /// Returns the same PurchaseReturnDto type as a return.
    /// </summary>
    Task<PurchaseReturnDto> CreateSupplierCreditNoteAsync(CreateSupplierCreditNoteRequest request, CancellationToken ct = default);
}
