/*
 * Wraps the POS and back-office REST endpoints under ApiBasePath as typed async calls: draft hold,
 * resume, takeover and checkout, sale lookup and returns, reports and export, business settings
 * and logo, branches, warehouses, registers, price lists, payment methods, kits and variants,
 * product images, stock and purchasing. Each method builds a path with any query from QueryString
 * and hands it to the shared GetAsync, SendAsync, Save or SendCoreAsync helpers. No state is kept
 * between calls, so the methods can be called in any order.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Client HTTP de Lanverex (<c>/api/v1/…</c>, podable por módulo): cada
/// método llama a un endpoint del API cloud.
/// </summary>
public sealed partial class LanverexApiClient
    : IAuthClient, ICompanyClient, ISettingsClient, ISystemClient, ISetupClient,
      IReportsClient, IBusinessReportsClient, IAccountingClient,
      IWaitersClient, IVoidClient, ILedgerClient, ICommercialClient,
      ICatalogMasterClient, IDigitalPrinterClient, IManualDebtClient,
      IPayablesClient, IPromotionsClient, IPrivacyClient, ILicenseClient,
      ILabelScaleClient, IFreeFormClient, IWithholdingClient, IFiscalDeviceClient,
      ITaxSettingsClient, ITreasuryClient, ICashConceptsClient, ITerminalsClient,
      ISellersClient, ITrainingClient, IDisplayAdsClient, IHardwareBridge,
      IProductReportsClient, IMonitoringClient, ICampaignClient, ICurrenciesClient,
      IDocumentSeriesClient, IDesignedDocumentsClient, IReportDesignerClient,
      IIntegrationsClient, IInventoryVoucherClient,
      IDeletionClient, IDataResetClient, IPurchaseCorrectionClient, IPurchaseReturnClient,
      IEInvoiceClient,
      IPosClient, ICatalogClient, IInventoryClient, ICustomerClient, IStoreClient,
      IRestaurantClient, ICatalogAdvancedClient, IInventoryAdvancedClient,
      IAdminClient, IPayrollClient,
      IMessagingClient, ILabelClient, IPosExtrasClient, IRetentionCertificatesClient,
      IOnboardingClient,
      IDeviceRegisterClient, ICloudBackupClient, IBackupRestoreClient, IHeldDocumentClient,
      IOfflineClient, IOfflineHeldClient, ILiveDashboardClient, IRemoteDashboardClient, IRemoteAccessClient,
      IAntifraudClient, IUpdateClient, IProductionClient, IDemoDataClient, IFraudClient,
      IAttendanceClient, IAdvanceClient
{
    /// <summary>
    /// Listas de precios accesibles para el punto; filtra por caja si se indica.
    /// </summary>
    public Task<IReadOnlyList<PosPriceListDto>> GetPosPriceListsAsync(
        Guid? registerId, CancellationToken ct = default)
    {
        // Builds the query by hand: with a registerId the URL ends in "?registerId=<guid>", and
        // with null the parts list stays empty, query is "" and the bare /pos/price-lists URL is
        // requested.
        string url = $"{ApiBasePath}/pos/price-lists";
        var parts = new List<string>();
        if (registerId is { } id)
            parts.Add($"registerId={id}");
        string query = parts.Count is > 0 ? "?" + string.Join("&", parts) : "";
        return GetAsync<IReadOnlyList<PosPriceListDto>>(url + query, ct);
    }

    /// <summary>
    /// Precios de un ítem del borrador en cada lista de precios aplicable
    /// (sólo lectura, no cambia la venta).
    /// </summary>
    public Task<IReadOnlyList<ListPriceDto>> GetLineListPricesAsync(
        Guid draftId, Guid lineId, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ListPriceDto>>(
            $"{ApiBasePath}/pos/draft/{draftId}/lines/{lineId}/list-prices", ct);

    // Posts the HoldRequest body for the draft and returns the server's updated DraftDto.
    public Task<DraftDto> HoldAsync(Guid draftId, HoldRequest request, CancellationToken ct = default)
        => SendAsync<DraftDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft/{draftId}/hold", request, ct);

    // Uses DELETE with no body; the optional authorization id travels only in the query string
    // built by AuthorizationQuery.
    public Task<DraftDto> CancelDraftAsync(Guid draftId, Guid? authorizationId = null,
        CancellationToken ct = default)
        => SendAsync<DraftDto>(HttpMethod.Delete,
            $"{ApiBasePath}/pos/draft/{draftId}{AuthorizationQuery(authorizationId)}", null, ct);

    /// <summary>query "?authorizationId=…" opcional.</summary>
    private static string AuthorizationQuery(Guid? authorizationId) =>
        authorizationId is { } id ? $"?authorizationId={id}" : "";

    // Reads the list of held drafts; it takes no filter, so any scoping is left to the server.
    public Task<IReadOnlyList<HeldDraftDto>> GetHeldAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<HeldDraftDto>>($"{ApiBasePath}/pos/held", ct);

    // Resuming posts no body: both the held id in the path and the target registerId in the query
    // identify the operation.
    public Task<DraftDto> ResumeAsync(Guid heldId, Guid registerId, CancellationToken ct = default)
        => SendAsync<DraftDto>(HttpMethod.Post,
            $"{ApiBasePath}/pos/held/{heldId}/resume{QueryString(("registerId", registerId))}", null, ct);

    // Drafts are looked up under the cash session route, not under /pos, and need the session id.
    public Task<IReadOnlyList<OpenDraftDto>> GetOpenDraftsAsync(Guid sessionId,
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<OpenDraftDto>>($"{ApiBasePath}/cash/sessions/{sessionId}/open-drafts", ct);

    // ct comes before authorizationId, so a caller passing an authorization without a token must
    // name the argument.
    public Task<DraftDto> TakeOverDraftAsync(Guid draftId, Guid registerId,
        CancellationToken ct = default, Guid? authorizationId = null)
        => SendAsync<DraftDto>(HttpMethod.Post,
            $"{ApiBasePath}/pos/draft/{draftId}/take{QueryString(("registerId", registerId), ("authorizationId", authorizationId))}", null, ct);

    // Checkout turns a draft into a sale: the request goes as the body and the result is a
    // SaleDto, not a DraftDto.
    public Task<SaleDto> CheckoutAsync(Guid draftId, CheckoutRequest request, CancellationToken ct = default)
        => SendAsync<SaleDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft/{draftId}/checkout", request, ct);

    // Uses the result-less SendAsync overload; completion of the task is the only signal returned.
    public Task OpenDrawerAsync(OpenDrawerRequest request, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"{ApiBasePath}/pos/drawer", request, ct);

    // Every SalesQuery field is passed to QueryString, including paging through skip and take.
    public Task<PagedResult<SaleSummaryDto>> GetSalesAsync(SalesQuery q, CancellationToken ct = default)
        => GetAsync<PagedResult<SaleSummaryDto>>($"{ApiBasePath}/sales" + QueryString(
            ("from", q.From), ("to", q.To), ("search", q.Search), ("skip", q.Skip), ("take", q.Take),
            ("type", q.Type), ("electronic", q.Electronic), ("kind", q.Kind),
            ("registerId", q.RegisterId), ("cashier", q.Cashier),
            ("branchId", q.BranchId), ("sellerId", q.SellerId)), ct);

    // Looks a sale up by its Guid; GetSaleByNumberAsync below is the lookup by document number.
    public Task<SaleDto> GetSaleAsync(Guid id, CancellationToken ct = default)
        => GetAsync<SaleDto>($"{ApiBasePath}/sales/{id}", ct);

    // The number is escaped with Uri.EscapeDataString, so a value such as "A/12" becomes "A%2F12"
    // and stays a single path segment.
    public Task<SaleDto> GetSaleByNumberAsync(string number, CancellationToken ct = default)
        => GetAsync<SaleDto>($"{ApiBasePath}/sales/number/{Uri.EscapeDataString(number)}", ct);

    // Returns go to a collection-level route; the sale being returned must be identified inside
    // ReturnRequest, and the result is a SaleDto.
    public Task<SaleDto> ReturnAsync(ReturnRequest request, CancellationToken ct = default)
        => SendAsync<SaleDto>(HttpMethod.Post, $"{ApiBasePath}/sales/returns", request, ct);

    // The drawer flag is sent as the "drawer" query value alongside the optional authorization id;
    // ct again precedes authorizationId.
    public Task<PrintDocumentDto> GetSalePrintAsync(Guid saleId, bool openDrawer,
        CancellationToken ct = default, Guid? authorizationId = null)
        => GetAsync<PrintDocumentDto>(
            $"{ApiBasePath}/sales/{saleId}/print{QueryString(("drawer", openDrawer), ("authorizationId", authorizationId))}", ct);

    // With scope null, the branch, register and seller ids are all null before they reach
    // QueryString.
    public Task<SalesReportDto> GetSalesReportAsync(DateOnly from, DateOnly to, SalesGrouping grouping,
        CancellationToken ct = default, SalesScope? scope = null)
        => GetAsync<SalesReportDto>($"{ApiBasePath}/reports/sales" + QueryString(("from", from), ("to", to), ("grouping", grouping),
            ("branchId", scope?.BranchId), ("registerId", scope?.RegisterId), ("sellerId", scope?.SellerId)), ct);

    // electronic is tri-state: null passes no chosen value, while true or false is handed to
    // QueryString for the "electronic" key.
    public Task<TaxReportDto> GetTaxReportAsync(DateOnly from, DateOnly to, bool? electronic = null,
        CancellationToken ct = default)
        => GetAsync<TaxReportDto>($"{ApiBasePath}/reports/taxes" + QueryString(("from", from), ("to", to), ("electronic", electronic)), ct);

    // Parameterless read of the dashboard summary.
    public Task<DashboardDto> GetDashboardAsync(CancellationToken ct = default)
        => GetAsync<DashboardDto>($"{ApiBasePath}/reports/dashboard", ct);

    // Reads the raw response body as bytes instead of deserializing it, because the export result
    // is returned to the caller as a byte array.
    public async Task<byte[]> ExportAsync(ExportRequest request, CancellationToken ct = default)
    {
        // The using disposes the response only after ReadAsByteArrayAsync has finished, so the
        // bytes are fully read first.
        using var response = await SendCoreAsync(
            HttpMethod.Post, $"{ApiBasePath}/reports/export", request, ct, false);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // Paired with SaveBusinessAsync, which PUTs the whole settings object back to the same route.
    public Task<BusinessSettingsDto> GetBusinessAsync(CancellationToken ct = default)
        => GetAsync<BusinessSettingsDto>($"{ApiBasePath}/settings/business", ct);

    // PUT replaces the business settings with the given DTO and returns the stored version.
    public Task<BusinessSettingsDto> SaveBusinessAsync(BusinessSettingsDto settings,
        CancellationToken ct = default)
        => SendAsync<BusinessSettingsDto>(HttpMethod.Put,
            $"{ApiBasePath}/settings/business", settings, ct);

    // Sends the logo as multipart form data rather than JSON, so it goes through SendCoreAsync and
    // ReadAsync instead of SendAsync.
    public async Task<BusinessSettingsDto> UploadBusinessLogoAsync(Stream content, string fileName,
        CancellationToken ct = default)
    {
        // Disposing the form at the end also disposes the StreamContent and with it the caller's
        // stream, so the stream cannot be reused after this call.
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        // The file part is always labelled application/octet-stream, whatever the actual image
        // type of the upload.
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The part is named "file" and carries fileName as its file name.
        form.Add(file, "file", fileName);
        using var response = await SendCoreAsync(
            HttpMethod.Post, $"{ApiBasePath}/settings/business/logo", form, ct, false);
        // The settings returned after the upload are deserialized from the response before the
        // using disposes it.
        return await ReadAsync<BusinessSettingsDto>(response, ct);
    }

    // Removing the logo returns the updated BusinessSettingsDto.
    public Task<BusinessSettingsDto> DeleteBusinessLogoAsync(CancellationToken ct = default)
        => SendAsync<BusinessSettingsDto>(HttpMethod.Delete, $"{ApiBasePath}/settings/business/logo", null, ct);

    // Produces a URL string through ImageBrowserUrl instead of making a request; a different
    // version value yields a different URL for the same logo.
    public string BusinessLogoUrl(string version)
        => ImageBrowserUrl($"{ApiBasePath}/settings/business/logo?v={version}");

    // ----- Sucursales y almacenes -----
    public Task<IReadOnlyList<BranchDto>> GetBranchesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<BranchDto>>($"{ApiBasePath}/branches", ct);
    // Same endpoint as GetBranchesAsync with mine=true fixed in the URL.
    public Task<IReadOnlyList<BranchDto>> GetMyBranchesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<BranchDto>>($"{ApiBasePath}/branches?mine=true", ct);
    // Same pattern as GetMyBranchesAsync, for warehouses.
    public Task<IReadOnlyList<WarehouseDto>> GetMyWarehousesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<WarehouseDto>>($"{ApiBasePath}/warehouses?mine=true", ct);
    // Both a null id and a real id go to the shared Save helper with the "branches" route segment;
    // Save decides how each case is sent.
    public Task<BranchDto> SaveBranchAsync(Guid? id, SaveBranchRequest r, CancellationToken ct = default)
        => Save<BranchDto>("branches", id, r, ct);

    // Unfiltered list; GetMyWarehousesAsync is the mine=true variant.
    public Task<IReadOnlyList<WarehouseDto>> GetWarehousesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<WarehouseDto>>($"{ApiBasePath}/warehouses", ct);
    // Same Save pattern, with the "warehouses" segment.
    public Task<WarehouseDto> SaveWarehouseAsync(Guid? id, SaveWarehouseRequest r, CancellationToken ct = default)
        => Save<WarehouseDto>("warehouses", id, r, ct);

    // Lists registers in their admin form, RegisterAdminDto.
    public Task<IReadOnlyList<RegisterAdminDto>> GetRegistersAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<RegisterAdminDto>>($"{ApiBasePath}/registers", ct);
    // Same Save pattern, with the "registers" segment.
    public Task<RegisterAdminDto> SaveRegisterAsync(Guid? id, SaveRegisterRequest r, CancellationToken ct = default)
        => Save<RegisterAdminDto>("registers", id, r, ct);

    // ----- Listas de precio -----
    public Task<IReadOnlyList<PriceListDto>> GetPriceListsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<PriceListDto>>($"{ApiBasePath}/price-lists", ct);
    // Same Save pattern, with the "price-lists" segment.
    public Task<PriceListDto> SavePriceListAsync(Guid? id, SavePriceListRequest r, CancellationToken ct = default)
        => Save<PriceListDto>("price-lists", id, r, ct);
    // Lists the items of one list; search is handed to QueryString and may be null.
    public Task<IReadOnlyList<PriceListItemDto>> GetPriceListItemsAsync(Guid listId, string? search,
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<PriceListItemDto>>(
            $"{ApiBasePath}/price-lists/{listId}/items" + QueryString(("search", search)), ct);
    // PUT one item price in the list named by listId; no result is read back.
    public Task SetListPriceAsync(Guid listId, SetListPriceRequest r, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{ApiBasePath}/price-lists/{listId}/items", r, ct);

    // Presentation prices use their own sub-route of the same list.
    public Task SetPresentationListPriceAsync(Guid listId, PresentationListPriceDto r,
        CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, $"{ApiBasePath}/price-lists/{listId}/presentation-prices", r, ct);

    // ----- Formas de pago -----
    public Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(
        bool includeInactive = false, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<PaymentMethodDto>>(
            $"{ApiBasePath}/payment-methods" + QueryString(("includeInactive", includeInactive ? true : (bool?)null)), ct);
    // Same Save pattern, with the "payment-methods" segment.
    public Task<PaymentMethodDto> SavePaymentMethodAsync(Guid? id, SavePaymentMethodRequest r,
        CancellationToken ct = default)
        => Save<PaymentMethodDto>("payment-methods", id, r, ct);

    // ----- Kit/combo y variantes -----
    public Task<ProductDto> SetKitAsync(Guid productId, KitRequest r, CancellationToken ct = default)
        => SendAsync<ProductDto>(HttpMethod.Put, $"{ApiBasePath}/products/{productId}/kit", r, ct);
    // Deleting the kit returns the updated ProductDto.
    public Task<ProductDto> RemoveKitAsync(Guid productId, CancellationToken ct = default)
        => SendAsync<ProductDto>(HttpMethod.Delete, $"{ApiBasePath}/products/{productId}/kit", null, ct);
    // The id here is a template id, while SetVariantMatrixAsync uses the same route with a product
    // id.
    public Task<VariantMatrixDto> GetVariantsAsync(Guid templateId, CancellationToken ct = default)
        => GetAsync<VariantMatrixDto>($"{ApiBasePath}/products/{templateId}/variants", ct);
    // PUT replaces the variant matrix and returns the resulting matrix.
    public Task<VariantMatrixDto> SetVariantMatrixAsync(Guid productId, VariantMatrixRequest r,
        CancellationToken ct = default)
        => SendAsync<VariantMatrixDto>(HttpMethod.Put, $"{ApiBasePath}/products/{productId}/variants", r, ct);
    // Updating a single variant returns the whole VariantMatrixDto, not just the changed variant.
    public Task<VariantMatrixDto> UpdateVariantAsync(Guid variantId, UpdateVariantRequest r,
        CancellationToken ct = default)
        => SendAsync<VariantMatrixDto>(HttpMethod.Put, $"{ApiBasePath}/variants/{variantId}", r, ct);

    // ----- Imagen de producto -----
    public async Task<ProductDto> UploadImageAsync(Guid productId, Stream content, string fileName,
        CancellationToken ct = default)
    {
        // Same multipart upload as UploadBusinessLogoAsync; the form's disposal also disposes the
        // caller's stream.
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The part is named "file", matching the logo upload.
        form.Add(file, "file", fileName);
        using var response = await SendCoreAsync(
            HttpMethod.Post, $"{ApiBasePath}/products/{productId}/image", form, ct, false);
        // Returns the product as stored after the image upload.
        return await ReadAsync<ProductDto>(response, ct);
    }

    // Deleting the image returns the updated ProductDto.
    public Task<ProductDto> DeleteImageAsync(Guid productId, CancellationToken ct = default)
        => SendAsync<ProductDto>(HttpMethod.Delete, $"{ApiBasePath}/products/{productId}/image", null, ct);

    // Like BusinessLogoUrl: a URL for the product image with the version as the v query value.
    public string ImageUrl(Guid productId, string version)
        => ImageBrowserUrl($"{ApiBasePath}/products/{productId}/image?v={version}");

    // ----- Stock -----
    public Task<IReadOnlyList<StockByWarehouseDto>> GetStockByWarehouseAsync(Guid productId,
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<StockByWarehouseDto>>($"{ApiBasePath}/inventory/stock/{productId}/warehouses", ct);
    // onlyWithStock maps true to the string "true" and false to null, and skip and take are always
    // handed to QueryString for paging.
    public Task<StockMatrixDto> GetStockMatrixAsync(string? search, Guid? categoryId, Guid? branchId,
        bool onlyWithStock, int skip, int take, CancellationToken ct = default)
        => GetAsync<StockMatrixDto>($"{ApiBasePath}/inventory/stock-matrix" + QueryString(("search", search),
            ("categoryId", categoryId), ("branchId", branchId),
            ("onlyWithStock", onlyWithStock ? "true" : null),
            ("skip", skip), ("take", take)), ct);
    // The codeOrId argument is sent under the query key "code".
    public Task<ProductAvailabilityDto> GetAvailabilityAsync(string codeOrId, Guid? registerId,
        CancellationToken ct = default)
        => GetAsync<ProductAvailabilityDto>(
            $"{ApiBasePath}/pos/availability" + QueryString(("code", codeOrId), ("registerId", registerId)), ct);

    // ----- Compras -----
    public Task<IReadOnlyList<SupplierDto>> GetSuppliersAsync(string? search = null,
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<SupplierDto>>($"{ApiBasePath}/suppliers" + QueryString(("search", search)), ct);

    // Paged counterpart of GetSuppliersAsync on the /suppliers/page route.
    public Task<PagedResult<SupplierDto>> GetSuppliersPageAsync(string? search, int skip, int take,
        CancellationToken ct = default)
        => GetAsync<PagedResult<SupplierDto>>($"{ApiBasePath}/suppliers/page" + QueryString(
            ("search", search), ("skip", skip), ("take", take)), ct);
    // Same Save pattern, with the "suppliers" segment.
    public Task<SupplierDto> SaveSupplierAsync(Guid? id, SaveSupplierRequest r, CancellationToken ct = default)
        => Save<SupplierDto>("suppliers", id, r, ct);

    // take defaults to 300; ct sits between openOnly and the optional filters, so those filters
    // are usually passed by name.
    public Task<IReadOnlyList<PurchaseOrderDto>> GetPurchaseOrdersAsync(bool openOnly,
        CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null,
        string? search = null, int take = 300)
        => GetAsync<IReadOnlyList<PurchaseOrderDto>>(
            $"{ApiBasePath}/purchase-orders" + QueryString(("openOnly", openOnly), ("from", from),
                ("to", to), ("search", search), ("take", take)), ct);
    // Fetches a single purchase order by id.
    public Task<PurchaseOrderDto> GetPurchaseOrderAsync(Guid id, CancellationToken ct = default)
        => GetAsync<PurchaseOrderDto>($"{ApiBasePath}/purchase-orders/{id}", ct);
    // Same Save pattern, with the "purchase-orders" segment.
    public Task<PurchaseOrderDto> SavePurchaseOrderAsync(Guid? id, SavePurchaseOrderRequest r,
        CancellationToken ct = default)
        => Save<PurchaseOrderDto>("purchase-orders", id, r, ct);
    // The status enum is interpolated into the path, so a named value appears by its name, e.g.
    // /status/Closed for a member called Closed.
    public Task<PurchaseOrderDto> SetPurchaseOrderStatusAsync(Guid id, PurchaseOrderState status,
        CancellationToken ct = default)
        => SendAsync<PurchaseOrderDto>(HttpMethod.Post, $"{ApiBasePath}/purchase-orders/{id}/status/{status}", null, ct);

    // Posts the full purchase to the inventory receipts route and returns the resulting
    // PurchaseDto.
    public Task<PurchaseDto> RegisterFullPurchaseAsync(FullPurchaseRequest r, CancellationToken ct = default)
        => SendAsync<PurchaseDto>(HttpMethod.Post, $"{ApiBasePath}/inventory/receipts", r, ct);

    // Posts the full adjustment to /inventory/adjust and returns the resulting AdjustmentDto.
    public Task<AdjustmentDto> RegisterFullAdjustmentAsync(FullAdjustmentRequest r, CancellationToken ct = default)
        => SendAsync<AdjustmentDto>(HttpMethod.Post, $"{ApiBasePath}/inventory/adjust", r, ct);
}
