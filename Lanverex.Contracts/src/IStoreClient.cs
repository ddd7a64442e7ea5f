namespace Lanverex.Contracts;

/// <summary>Sucursales, bodegas y cajas. Misma interfaz en modo local y servidor
/// (único cambio: URL base).</summary>
public interface IStoreClient
{
    Task<IReadOnlyList<BranchDto>> GetBranchesAsync(CancellationToken ct = default);
    /// <summary>
    /// Save operations take a nullable id and return the stored entity, so callers can use the
    /// result without reading the list again.
    /// </summary>
    Task<BranchDto> SaveBranchAsync(Guid? id, SaveBranchRequest request, CancellationToken ct = default);

    /// <summary>Catálogo completo — lo usan las pantallas de administración. Nunca para la
    /// UI de un cajero: ver <see cref="GetMyWarehousesAsync"/>.</summary>
    Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken ct = default);

    /// <summary>Sucursales del cajero.</summary>
    Task<IReadOnlyList<BranchDto>> GetMyBranchesAsync(CancellationToken ct = default);

    /// <summary>Bodegas del cajero.</summary>
    Task<IReadOnlyList<WarehouseDto>> GetMyWarehousesAsync(CancellationToken ct = default);
    /// <summary>
    /// The cashier-facing reads are GetMyBranchesAsync and GetMyWarehousesAsync, not the full
    /// catalog.
    /// </summary>
    Task<WarehouseDto> SaveWarehouseAsync(Guid? id, SaveWarehouseRequest request, CancellationToken ct = default);

    Task<IReadOnlyList<RegisterAdminDto>> GetRegistersAsync(CancellationToken ct = default);
    Task<RegisterAdminDto> SaveRegisterAsync(Guid? id, SaveRegisterRequest request, CancellationToken ct = default);

    /// <summary>
    /// Per-product prices inside a list are read with GetPriceListItemsAsync.
    /// </summary>
    Task<IReadOnlyList<PriceListDto>> GetPriceListsAsync(CancellationToken ct = default);
    Task<PriceListDto> SavePriceListAsync(Guid? id, SavePriceListRequest request, CancellationToken ct = default);

    /// <summary>Precio de producto por lista — <paramref name="search"/> filtra por código
    /// o nombre.</summary>
    Task<IReadOnlyList<PriceListItemDto>> GetPriceListItemsAsync(Guid listId, string? search,
        CancellationToken ct = default);

    /// <summary>
    /// Returns nothing. Read prices again with GetPriceListItemsAsync or GetProductListPricesAsync.
    /// </summary>
    Task SetListPriceAsync(Guid listId, SetListPriceRequest request, CancellationToken ct = default);

    /// <summary>Precio por lista de una presentación.</summary>
    Task SetPresentationListPriceAsync(Guid listId, PresentationListPriceDto request,
        CancellationToken ct = default);

    /// <summary>Precios de un producto en cada lista.</summary>
    Task<IReadOnlyList<ProductPriceSlotDto>> GetProductListPricesAsync(Guid productId,
        CancellationToken ct = default);

    /// <summary>Formas de pago configurables y sus imágenes.</summary>
    Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(bool includeInactive = false,
        CancellationToken ct = default);
    /// <summary>
    /// The image and QR are uploaded separately, and those uploads take a Guid id that is not
    /// nullable, so the payment method must already exist.
    /// </summary>
    Task<PaymentMethodDto> SavePaymentMethodAsync(Guid? id, SavePaymentMethodRequest request, CancellationToken ct = default);

    /// <summary>Imagen de la forma de pago — multipart, mismo patrón que
    /// <c>ISettingsClient.UploadBusinessLogoAsync</c>. Devuelve la forma ya con su
    /// <c>ImageVersion</c> nueva (para armar la URL sin re-consultar).</summary>
    Task<PaymentMethodDto> UploadPaymentMethodImageAsync(Guid id, Stream content, string fileName,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the method as it stands after the image is removed.
    /// </summary>
    Task<PaymentMethodDto> DeletePaymentMethodImageAsync(Guid id, CancellationToken ct = default);

    /// <summary>URL de la imagen con versión de cache — mismo efecto que
    /// <c>ISettingsClient.BusinessLogoUrl</c>.</summary>
    string PaymentMethodImageUrl(Guid id, string version);

    /// <summary>QR de la forma de pago. Multipart, mismo patrón que
    /// <c>UploadPaymentMethodImageAsync</c>; devuelve la forma ya con su
    /// <c>QrImageVersion</c> nueva.</summary>
    Task<PaymentMethodDto> UploadPaymentMethodQrAsync(Guid id, Stream content, string fileName,
        CancellationToken ct = default);

    /// <summary>
    /// Returns the method as it stands after the QR is removed. The QR URL comes from
    /// PaymentMethodQrUrl.
    /// </summary>
    Task<PaymentMethodDto> DeletePaymentMethodQrAsync(Guid id, CancellationToken ct = default);

    /// <summary>URL del QR con versión de cache — mismo criterio que
    /// <c>PaymentMethodImageUrl</c>.</summary>
    string PaymentMethodQrUrl(Guid id, string version);
}
