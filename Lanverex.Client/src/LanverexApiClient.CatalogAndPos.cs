/*
 * Maps catalog, inventory, customer, cash-session and point-of-sale draft operations onto REST
 * calls under ApiBasePath. Each method builds a path and hands it to the class's shared GetAsync,
 * SendAsync, SendCoreAsync or ReadAsync helpers. Optional filters go through QueryString, which
 * drops null values, so absent filters never reach the URL. Save methods pick POST to create or
 * PUT to update from whether an id is given. Cash and draft calls name the session, draft, line or
 * movement in the path.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Cliente HTTP del backend de Lanverex.
/// </summary>
public sealed partial class LanverexApiClient : IAccountingClient, IDemoDataClient, ILiveDashboardClient, IOfflineClient, IOfflineHeldClient, IRemoteDashboardClient, IRemoteAccessClient, IProductionClient, IFraudClient, IAntifraudClient, IAttendanceClient, IAdvanceClient, IHardwareBridge, IBusinessReportsClient, ICloudBackupClient, IBackupRestoreClient, ICompanyClient, ISystemClient, ISetupClient, IAuthClient, IAdminClient, ICurrenciesClient, IDataResetClient, ITrainingClient, IDeletionClient, IDesignedDocumentsClient, IDigitalPrinterClient, IDisplayAdsClient, IDocumentSeriesClient, IEInvoiceClient, IFiscalDeviceClient, IFreeFormClient, IHeldDocumentClient, IIntegrationsClient, ILabelScaleClient, ILedgerClient, ILicenseClient, IMonitoringClient, ICampaignClient, IPayrollClient, IPrivacyClient, IProductReportsClient, IPromotionsClient, IPurchaseCorrectionClient, IPurchaseReturnClient, ICatalogMasterClient, IPayablesClient, IOnboardingClient, IManualDebtClient, IReportDesignerClient, IRestaurantClient, ICatalogClient, IInventoryClient, ICustomerClient, IPosClient, IReportsClient, ISettingsClient, IDeviceRegisterClient, IStoreClient, ICatalogAdvancedClient, IInventoryAdvancedClient, ICommercialClient, IMessagingClient, ILabelClient, IPosExtrasClient, IRetentionCertificatesClient, ITerminalsClient, ISellersClient, ITaxSettingsClient, ITreasuryClient, ICashConceptsClient, IUpdateClient, IVoidClient, IInventoryVoucherClient, IWaitersClient, IWithholdingClient
{
    /// <summary>
    /// Builds the query part of a URL from key/value pairs. A pair is dropped when its value is
    /// null or its ToString() is empty, and each kept value is escaped with Uri.EscapeDataString.
    /// Keys are not escaped. For example, ("search", "a b"), ("take", 30), ("x", null) gives
    /// "?search=a%20b&amp;take=30". A false bool still prints as "False", so it is sent as "false"
    /// rather than dropped.
    /// </summary>
    private static string QueryString(params (string Key, object? Val)[] args)
    {
        // The DateOnly case has to come before IFormattable because DateOnly is itself
        // IFormattable, and that path would give the invariant short date instead of yyyy-MM-dd.
        // bool is not IFormattable and would print "True", hence its own lowercase case. Numbers
        // use the invariant culture, so 1.5 never turns into "1,5". Guids and enums fall into the
        // IFormattable case with the default format, and strings fall through to ToString.
        var qs = string.Join('&', args
            .Where(a => a.Val is not null && a.Val.ToString() != string.Empty)
            .Select(a => a.Key + "=" + Uri.EscapeDataString(a.Val switch
            {
                DateOnly d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                var v => v!.ToString()!
            })));
        // When every pair is dropped this returns an empty string, so callers can append it
        // without leaving a bare "?".
        return qs.Length == 0 ? string.Empty : "?" + qs;
    }

    public Task<IReadOnlyList<TaxRateDto>> GetTaxesAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<TaxRateDto>>($"{ApiBasePath}/taxes", ct);

    /// <summary>
    /// A null id creates a tax rate with POST on the collection, and a non-null id replaces it with
    /// PUT on /taxes/{id}. SaveCategoryAsync, SaveProductAsync and SaveCustomerAsync follow the
    /// same pattern, and each returns the DTO the server sends back.
    /// </summary>
    public Task<TaxRateDto> SaveTaxAsync(Guid? id, SaveTaxRateRequest request, CancellationToken ct = default) =>
        id is null ? SendAsync<TaxRateDto>(HttpMethod.Post, $"{ApiBasePath}/taxes", request, ct) : SendAsync<TaxRateDto>(HttpMethod.Put, $"{ApiBasePath}/taxes/{id}", request, ct);

    public Task<IReadOnlyList<CategoryDto>> GetCategoriesAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<CategoryDto>>($"{ApiBasePath}/categories", ct);

    public Task<CategoryDto> SaveCategoryAsync(Guid? id, SaveCategoryRequest request, CancellationToken ct = default) =>
        id is null ? SendAsync<CategoryDto>(HttpMethod.Post, $"{ApiBasePath}/categories", request, ct) : SendAsync<CategoryDto>(HttpMethod.Put, $"{ApiBasePath}/categories/{id}", request, ct);

    /// <summary>
    /// QueryString leaves out null or empty filters. sortDesc maps to null when false, so it goes out only as
    /// "sortDesc=true" and is otherwise omitted rather than sent as false.
    /// </summary>
    public Task<PagedResult<ProductDto>> GetProductsAsync(ProductQuery q, CancellationToken ct = default) =>
        GetAsync<PagedResult<ProductDto>>(
            $"{ApiBasePath}/products" + QueryString(("search", q.Search), ("categoryId", q.CategoryId), ("includeInactive", q.IncludeInactive),
                ("skip", q.Skip), ("take", q.Take), ("status", q.Status), ("brandId", q.BrandId), ("kind", q.Kind),
                ("tracksLots", q.TracksLots), ("tracksSerials", q.TracksSerials), ("quickAccess", q.QuickAccess),
                ("trackStock", q.TrackStock), ("stock", q.Stock), ("hasImage", q.HasImage), ("sellBy", q.SellBy),
                ("onLabelScale", q.OnLabelScale),
                ("sortBy", q.SortBy), ("sortDesc", q.SortDesc ? "true" : null),
                ("warehouseId", q.WarehouseId), ("parentId", q.ParentId)), ct);

    public Task<ProductDto> GetProductAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<ProductDto>($"{ApiBasePath}/products/{id}", ct);

    public Task<ProductDto> SaveProductAsync(Guid? id, SaveProductRequest request, CancellationToken ct = default) =>
        id is null ? SendAsync<ProductDto>(HttpMethod.Post, $"{ApiBasePath}/products", request, ct) : SendAsync<ProductDto>(HttpMethod.Put, $"{ApiBasePath}/products/{id}", request, ct);

    /// <summary>
    /// Calls SendCoreAsync directly rather than a JSON helper, because the body is a file to read
    /// as raw bytes. The format is "xlsx" when excel is true and "csv" otherwise. The whole file is
    /// buffered in memory before the response is disposed.
    /// </summary>
    public async Task<byte[]> ExportProductsAsync(bool excel, CancellationToken ct = default)
    {
        using var response = await SendCoreAsync(HttpMethod.Get, $"{ApiBasePath}/products/export" + QueryString(("format", excel ? "xlsx" : "csv")), null, ct, false);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public Task<ImportResultDto> ImportProductsAsync(Stream content, string fileName, CancellationToken ct = default) =>
        UploadAsync($"{ApiBasePath}/products/import", content, fileName, ct);

    public Task<ImportResultDto> ImportCustomersAsync(Stream content, string fileName, CancellationToken ct = default) =>
        UploadAsync($"{ApiBasePath}/customers/import", content, fileName, ct);

    /// <summary>
    /// Sends a multipart form with one part named "file", always labelled application/octet-stream
    /// whatever fileName's extension is. Disposing the form also disposes the StreamContent and
    /// with it the caller's stream, so the stream can't be reused after the call. Reading starts at
    /// the stream's current position. The result is parsed by ReadAsync as an ImportResultDto.
    /// </summary>
    private async Task<ImportResultDto> UploadAsync(string path, Stream content, string fileName, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", fileName);
        using var response = await SendCoreAsync(HttpMethod.Post, path, form, ct, true);
        return await ReadAsync<ImportResultDto>(response, ct);
    }

    /// <summary>
    /// take is always sent because 30 or even 0 formats as a non-empty string. An empty text leaves
    /// out search entirely. categoryId, mode and registerId come after ct, so callers pass them by
    /// name.
    /// </summary>
    public Task<IReadOnlyList<PosProductDto>> SearchPosProductsAsync(string text, int take = 30, CancellationToken ct = default, Guid? categoryId = null, string? mode = null, Guid? registerId = null) =>
        GetAsync<IReadOnlyList<PosProductDto>>($"{ApiBasePath}/pos/products" + QueryString(("search", text), ("take", take), ("categoryId", categoryId), ("mode", mode), ("registerId", registerId)), ct);

    /// <summary>
    /// The code is URL-escaped, so scanned codes containing spaces or symbols reach the server
    /// intact. The result is deserialized as a list.
    /// </summary>
    public Task<IReadOnlyList<PosProductDto>> FindPosProductByCodeAsync(string code, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<PosProductDto>>($"{ApiBasePath}/pos/products/by-code" + QueryString(("code", code)), ct);

    public Task<IReadOnlyList<PosProductDto>> GetQuickProductsAsync(CancellationToken ct = default, Guid? registerId = null) =>
        GetAsync<IReadOnlyList<PosProductDto>>($"{ApiBasePath}/pos/products/quick" + QueryString(("registerId", registerId)), ct);

    /// <summary>
    /// onlyWithStock always goes out as "true" or "false", and skip and take are sent even when
    /// zero.
    /// </summary>
    public Task<PagedResult<StockDto>> GetStockAsync(string? search, bool onlyWithStock, int skip, int take, CancellationToken ct = default) =>
        GetAsync<PagedResult<StockDto>>($"{ApiBasePath}/inventory/stock" + QueryString(("search", search), ("onlyWithStock", onlyWithStock), ("skip", skip), ("take", take)), ct);

    /// <summary>
    /// With no warehouseId the query string is empty and the bare summary path is requested.
    /// </summary>
    public Task<StockSummaryDto> GetStockSummaryAsync(Guid? warehouseId = null, CancellationToken ct = default) =>
        GetAsync<StockSummaryDto>($"{ApiBasePath}/inventory/stock/summary" + QueryString(("warehouseId", warehouseId)), ct);

    public Task<PurchaseDto> RegisterPurchaseAsync(PurchaseRequest request, CancellationToken ct = default) =>
        SendAsync<PurchaseDto>(HttpMethod.Post, $"{ApiBasePath}/inventory/purchases", request, ct);

    /// <summary>
    /// from and to are sent as year-month-day with dashes, and search is dropped when null or
    /// empty.
    /// </summary>
    public Task<IReadOnlyList<PurchaseDto>> GetPurchasesAsync(int take = 100, CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null, string? search = null) =>
        GetAsync<IReadOnlyList<PurchaseDto>>($"{ApiBasePath}/inventory/purchases" + QueryString(("take", take), ("from", from), ("to", to), ("search", search)), ct);

    public Task<AdjustmentDto> RegisterAdjustmentAsync(AdjustmentRequest request, CancellationToken ct = default) =>
        SendAsync<AdjustmentDto>(HttpMethod.Post, $"{ApiBasePath}/inventory/adjustments", request, ct);

    public Task<IReadOnlyList<AdjustmentDto>> GetAdjustmentsAsync(int take = 100, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<AdjustmentDto>>($"{ApiBasePath}/inventory/adjustments" + QueryString(("take", take)), ct);

    /// <summary>
    /// QueryString is placed inside the interpolation, after the product id, giving
    /// /inventory/kardex/{productId}?take=500 with the default. GetKardexPeriodAsync instead passes
    /// productId as a query parameter on /inventory/kardex.
    /// </summary>
    public Task<IReadOnlyList<KardexEntryDto>> GetKardexAsync(Guid productId, int take = 500, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<KardexEntryDto>>($"{ApiBasePath}/inventory/kardex/{productId}{QueryString(("take", take))}", ct);

    public Task<KardexDto> GetKardexPeriodAsync(Guid productId, Guid? warehouseId, DateOnly? from, DateOnly? to, CancellationToken ct = default) =>
        GetAsync<KardexDto>($"{ApiBasePath}/inventory/kardex" + QueryString(("productId", productId), ("warehouseId", warehouseId), ("from", from), ("to", to)), ct);

    public Task<PagedResult<CustomerDto>> GetCustomersAsync(string? search, int skip = 0, int take = 50, CancellationToken ct = default) =>
        GetAsync<PagedResult<CustomerDto>>($"{ApiBasePath}/customers" + QueryString(("search", search), ("skip", skip), ("take", take)), ct);

    public Task<CustomerDto> SaveCustomerAsync(Guid? id, SaveCustomerRequest request, CancellationToken ct = default) =>
        id is null ? SendAsync<CustomerDto>(HttpMethod.Post, $"{ApiBasePath}/customers", request, ct) : SendAsync<CustomerDto>(HttpMethod.Put, $"{ApiBasePath}/customers/{id}", request, ct);

    /// <summary>
    /// docType is cast to int so the enum travels as its number. Passed as the enum itself, QueryString would
    /// format it as the member name.
    /// </summary>
    public Task<CustomerLookupDto> LookupCustomerAsync(CustomerDocType docType, string number, CancellationToken ct = default) =>
        GetAsync<CustomerLookupDto>($"{ApiBasePath}/customers/lookup" + QueryString(("docType", (int)docType), ("number", number)), ct);

    /// <summary>
    /// A POST with no body that expects no result, so it returns a plain Task.
    /// </summary>
    public Task SuppressCustomerAsync(Guid id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{ApiBasePath}/customers/{id}/suppress", null, ct);

    public Task<CustomerHistoryDto> GetCustomerHistoryAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<CustomerHistoryDto>($"{ApiBasePath}/customers/{id}/history", ct);

    public Task<RegisterDto> ChooseDeviceRegisterAsync(ChooseDeviceRegisterRequest request, CancellationToken ct = default) =>
        SendAsync<RegisterDto>(HttpMethod.Post, $"{ApiBasePath}/pos/device-register", request, ct);

    /// <summary>
    /// A null registerId sends no parameter at all.
    /// </summary>
    public Task<PosContextDto> GetContextAsync(Guid? registerId, CancellationToken ct = default) =>
        GetAsync<PosContextDto>($"{ApiBasePath}/pos/context" + QueryString(("registerId", registerId)), ct);

    /// <summary>
    /// electronic and asInvoice are both always sent as "true" or "false", since false is not
    /// dropped.
    /// </summary>
    public Task<NextNumberDto> PeekSaleNumberAsync(Guid registerId, bool electronic, bool asInvoice, CancellationToken ct = default) =>
        GetAsync<NextNumberDto>($"{ApiBasePath}/pos/next-number" + QueryString(("registerId", registerId), ("electronic", electronic), ("asInvoice", asInvoice)), ct);

    public Task<CashSessionDto> OpenSessionAsync(OpenSessionRequest request, CancellationToken ct = default) =>
        SendAsync<CashSessionDto>(HttpMethod.Post, $"{ApiBasePath}/cash/sessions", request, ct);

    /// <summary>
    /// The session id goes in the path, and the movement itself goes in the request body.
    /// </summary>
    public Task<CashMovementDto> AddCashMovementAsync(Guid sessionId, CashMovementRequest request, CancellationToken ct = default) =>
        SendAsync<CashMovementDto>(HttpMethod.Post, $"{ApiBasePath}/cash/sessions/{sessionId}/movements", request, ct);

    /// <summary>
    /// Returns no DTO; only the outcome of the POST reaches the caller.
    /// </summary>
    public Task OpenDrawerToCountAsync(Guid sessionId, OpenDrawerRequest request, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{ApiBasePath}/cash/sessions/{sessionId}/drawer", request, ct);

    public Task<CashMovementsDto> GetCashMovementsAsync(Guid sessionId, CancellationToken ct = default) =>
        GetAsync<CashMovementsDto>($"{ApiBasePath}/cash/sessions/{sessionId}/movements", ct);

    /// <summary>
    /// Voiding is a POST to a /void sub-resource of the movement, with the request as body, not a
    /// DELETE.
    /// </summary>
    public Task<CashMovementDto> VoidCashMovementAsync(Guid sessionId, Guid movementId, VoidCashMovementRequest request, CancellationToken ct = default) =>
        SendAsync<CashMovementDto>(HttpMethod.Post, $"{ApiBasePath}/cash/sessions/{sessionId}/movements/{movementId}/void", request, ct);

    public Task<CashReportDto> GetCashReportAsync(Guid sessionId, CancellationToken ct = default) =>
        GetAsync<CashReportDto>($"{ApiBasePath}/cash/sessions/{sessionId}/report", ct);

    /// <summary>
    /// Closing is a POST that returns a CashReportDto, the same type GetCashReportAsync returns for
    /// the session.
    /// </summary>
    public Task<CashReportDto> CloseSessionAsync(Guid sessionId, CloseSessionRequest request, CancellationToken ct = default) =>
        SendAsync<CashReportDto>(HttpMethod.Post, $"{ApiBasePath}/cash/sessions/{sessionId}/close", request, ct);

    public Task<IReadOnlyList<CashSessionDto>> GetSessionsAsync(int take = 100, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<CashSessionDto>>($"{ApiBasePath}/cash/sessions" + QueryString(("take", take)), ct);

    public Task<IReadOnlyList<RegisterStatusDto>> GetRegisterStatusAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<RegisterStatusDto>>($"{ApiBasePath}/cash/registers/status", ct);

    /// <summary>
    /// OnlyDifferences becomes the bool true or null, so it goes out only as "onlyDifferences=true"
    /// and is left out otherwise. The other filters are dropped only when null or empty.
    /// </summary>
    public Task<IReadOnlyList<CashSessionRowDto>> QuerySessionsAsync(CashSessionsQuery q, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<CashSessionRowDto>>($"{ApiBasePath}/cash/sessions/search" + QueryString(("from", q.From), ("to", q.To), ("registerId", q.RegisterId), ("open", q.Open),
            ("onlyDifferences", q.OnlyDifferences ? true : null), ("user", q.User), ("take", q.Take), ("branchId", q.BranchId)), ct);

    /// <summary>
    /// Both print methods return a PrintDocumentDto for the session: the cash report from /print
    /// and the count from /count/print.
    /// </summary>
    public Task<PrintDocumentDto> GetCashReportPrintAsync(Guid sessionId, CancellationToken ct = default) =>
        GetAsync<PrintDocumentDto>($"{ApiBasePath}/cash/sessions/{sessionId}/print", ct);

    public Task<PrintDocumentDto> GetCashCountPrintAsync(Guid sessionId, CancellationToken ct = default) =>
        GetAsync<PrintDocumentDto>($"{ApiBasePath}/cash/sessions/{sessionId}/count/print", ct);

    /// <summary>
    /// Uses POST with no body rather than GET, with the register id in the query, and returns the
    /// draft whose id the item, line, discount, coupon, customer and price-list calls below take.
    /// </summary>
    public Task<DraftDto> GetDraftAsync(Guid registerId, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft" + QueryString(("registerId", registerId)), null, ct);

    public Task<DraftDto> AddItemAsync(Guid draftId, AddItemRequest request, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Post, $"{ApiBasePath}/pos/draft/{draftId}/items", request, ct);

    /// <summary>
    /// Changes a single line with PATCH, and like the other draft calls returns the whole updated
    /// DraftDto.
    /// </summary>
    public Task<DraftDto> UpdateLineAsync(Guid draftId, Guid lineId, UpdateLineRequest request, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Patch, $"{ApiBasePath}/pos/draft/{draftId}/lines/{lineId}", request, ct);

    /// <summary>
    /// DELETE is sent with no body here, so the output of AuthorizationQuery(authorizationId) is
    /// appended to the line path instead.
    /// </summary>
    public Task<DraftDto> RemoveLineAsync(Guid draftId, Guid lineId, Guid? authorizationId = null, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Delete, $"{ApiBasePath}/pos/draft/{draftId}/lines/{lineId}{AuthorizationQuery(authorizationId)}", null, ct);

    /// <summary>
    /// PUT replaces the draft's total discount with the request and returns the recalculated
    /// DraftDto.
    /// </summary>
    public Task<DraftDto> SetTotalDiscountAsync(Guid draftId, TotalDiscountRequest request, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Put, $"{ApiBasePath}/pos/draft/{draftId}/discount", request, ct);

    /// <summary>
    /// A null code is replaced with an empty string, so the ApplyCouponRequest body always carries
    /// a string.
    /// </summary>
    public Task<DraftDto> SetCouponAsync(Guid draftId, string code, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Put, $"{ApiBasePath}/pos/draft/{draftId}/coupon", new ApplyCouponRequest(code ?? ""), ct);

    public Task<DraftDto> SetCustomerAsync(Guid draftId, SetCustomerRequest request, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Put, $"{ApiBasePath}/pos/draft/{draftId}/customer", request, ct);

    /// <summary>
    /// PUT sets the draft's price list from the request and returns the updated DraftDto.
    /// </summary>
    public Task<DraftDto> SetPriceListAsync(Guid draftId, SetPriceListRequest request, CancellationToken ct = default) =>
        SendAsync<DraftDto>(HttpMethod.Put, $"{ApiBasePath}/pos/draft/{draftId}/price-list", request, ct);
}
