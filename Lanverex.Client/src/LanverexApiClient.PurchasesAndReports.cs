/*
 * Forwards purchase, report, promotion, payables and template operations of the typed backend
 * client to HTTP endpoints. Each method builds a relative URL and passes it to shared helpers:
 * GetAsync for JSON reads, SendAsync with a verb and optional body for writes, and SendCoreAsync
 * where the raw response body is needed as bytes. Save-style methods choose the verb from a
 * nullable id: null creates with POST on the collection path, a value updates with PUT on that
 * item's path. Dates in query strings are always written as yyyy-MM-dd, and free text is
 * URL-escaped before it is appended. The methods here keep no state of their own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>Cliente HTTP tipado del backend LANVEREX (REST JSON + JWT + SignalR).</summary>
public sealed partial class LanverexApiClient : IAccountingClient, IDemoDataClient, ILiveDashboardClient, IOfflineClient, IOfflineHeldClient, IRemoteDashboardClient, IRemoteAccessClient, IProductionClient, IFraudClient, IAntifraudClient, IAttendanceClient, IAdvanceClient, IHardwareBridge, IBusinessReportsClient, ICloudBackupClient, IBackupRestoreClient, ICompanyClient, ISystemClient, ISetupClient, IAuthClient, IAdminClient, ICurrenciesClient, IDataResetClient, ITrainingClient, IDeletionClient, IDesignedDocumentsClient, IDigitalPrinterClient, IDisplayAdsClient, IDocumentSeriesClient, IEInvoiceClient, IFiscalDeviceClient, IFreeFormClient, IHeldDocumentClient, IIntegrationsClient, ILabelScaleClient, ILedgerClient, ILicenseClient, IMonitoringClient, ICampaignClient, IPayrollClient, IPrivacyClient, IProductReportsClient, IPromotionsClient, IPurchaseCorrectionClient, IPurchaseReturnClient, ICatalogMasterClient, IPayablesClient, IOnboardingClient, IManualDebtClient, IReportDesignerClient, IRestaurantClient, ICatalogClient, IInventoryClient, ICustomerClient, IPosClient, IReportsClient, ISettingsClient, IDeviceRegisterClient, IStoreClient, ICatalogAdvancedClient, IInventoryAdvancedClient, ICommercialClient, IMessagingClient, ILabelClient, IPosExtrasClient, IRetentionCertificatesClient, ITerminalsClient, ISellersClient, ITaxSettingsClient, ITreasuryClient, ICashConceptsClient, IUpdateClient, IVoidClient, IInventoryVoucherClient, IWaitersClient, IWithholdingClient
{
    /// <summary>
    /// With a null id the request is POSTed to the collection path; with an id it is PUT to the
    /// same path with the id appended, and both return the saved DTO.
    /// </summary>
    public Task<DataRequestDto> SaveDataRequestAsync(Guid? id, SaveDataRequestRequest request, CancellationToken ct = default) => id is null
        ? SendAsync<DataRequestDto>(HttpMethod.Post, $"{ApiBasePath}/privacy/requests", request, ct)
        : SendAsync<DataRequestDto>(HttpMethod.Put, $"{ApiBasePath}/privacy/requests/{id}", request, ct);
    public Task<DataRequestDto> AnswerDataRequestAsync(Guid id, AnswerDataRequestRequest request, CancellationToken ct = default) => SendAsync<DataRequestDto>(HttpMethod.Post, $"{ApiBasePath}/privacy/requests/{id}/answer", request, ct);

    /// <summary>
    /// The top parameter defaults to 50 and is always sent. Scope(scope) is appended last because
    /// it only adds &amp;-prefixed pairs after the existing query.
    /// </summary>
    public Task<BestSellersDto> GetBestSellersAsync(DateOnly from, DateOnly to, int top = 50, CancellationToken ct = default, SalesScope? scope = null) => GetAsync<BestSellersDto>($"{ApiBasePath}/reports/best-sellers?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&top={top}{Scope(scope)}", ct);
    public Task<ProfitReportDto> GetProfitAsync(DateOnly from, DateOnly to, CancellationToken ct = default, SalesScope? scope = null) => GetAsync<ProfitReportDto>($"{ApiBasePath}/reports/profit?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}{Scope(scope)}", ct);
    /// <summary>
    /// Returns an empty string for a null scope. Otherwise each of BranchId, RegisterId and
    /// SellerId adds its own &amp;name=value pair only when it has a value, so a scope with only
    /// SellerId set yields just "&amp;sellerId=&lt;id&gt;". A scope with nothing set also yields an
    /// empty string. Every pair starts with &amp;, so the result must follow a query that already
    /// has a ?.
    /// </summary>
    static string Scope(SalesScope? scope) => scope is null ? "" : $"{(scope.BranchId is { } b ? $"&branchId={b}" : "")}{(scope.RegisterId is { } rg ? $"&registerId={rg}" : "")}{(scope.SellerId is { } s ? $"&sellerId={s}" : "")}";
    /// <summary>
    /// The days value is sent exactly as given, with no range check on this side.
    /// </summary>
    public Task<InventoryRotationDto> GetNoRotationAsync(int days, CancellationToken ct = default) => GetAsync<InventoryRotationDto>($"{ApiBasePath}/reports/no-rotation?days={days}", ct);
    public Task<DishCostReportDto> GetDishCostAsync(DateOnly from, DateOnly to, CancellationToken ct = default) => GetAsync<DishCostReportDto>($"{ApiBasePath}/reports/dish-cost?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}", ct);
    public Task<LiquorReportDto> GetLiquorAsync(DateOnly from, DateOnly to, CancellationToken ct = default) => GetAsync<LiquorReportDto>($"{ApiBasePath}/reports/liquor?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}", ct);
    public Task<KitchenTimesDto> GetKitchenTimesAsync(DateOnly from, DateOnly to, CancellationToken ct = default) => GetAsync<KitchenTimesDto>($"{ApiBasePath}/reports/kitchen-times?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}", ct);
    /// <summary>
    /// Unlike the report calls above, this one takes a single product id in the path rather than a
    /// date range.
    /// </summary>
    public Task<RecipeCostDto> GetRecipeCostAsync(Guid productId, CancellationToken ct = default) => GetAsync<RecipeCostDto>($"{ApiBasePath}/products/{productId}/recipe-cost", ct);

    public Task<IReadOnlyList<PriceRuleDto>> GetPromotionRulesAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<PriceRuleDto>>($"{ApiBasePath}/promotions/rules", ct);
    /// <summary>
    /// Uses the same create-or-update rule as the privacy requests: a null id POSTs a new rule and
    /// a value PUTs to that rule's path.
    /// </summary>
    public Task<PriceRuleDto> SavePromotionRuleAsync(Guid? id, SavePriceRuleRequest request, CancellationToken ct = default) => id is null ? SendAsync<PriceRuleDto>(HttpMethod.Post, $"{ApiBasePath}/promotions/rules", request, ct) : SendAsync<PriceRuleDto>(HttpMethod.Put, $"{ApiBasePath}/promotions/rules/{id}", request, ct);
    public Task<IReadOnlyList<CouponDto>> GetCouponsAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<CouponDto>>($"{ApiBasePath}/promotions/coupons", ct);
    /// <summary>
    /// Coupons follow the same null-id rule: POST creates and PUT updates.
    /// </summary>
    public Task<CouponDto> SaveCouponAsync(Guid? id, SaveCouponRequest request, CancellationToken ct = default) => id is null ? SendAsync<CouponDto>(HttpMethod.Post, $"{ApiBasePath}/promotions/coupons", request, ct) : SendAsync<CouponDto>(HttpMethod.Put, $"{ApiBasePath}/promotions/coupons/{id}", request, ct);
    public Task<PurchaseCorrectionSourceDto> GetPurchaseCorrectionSourceAsync(Guid purchaseId, CancellationToken ct = default) => GetAsync<PurchaseCorrectionSourceDto>($"{ApiBasePath}/purchases/{purchaseId}/correction-source", ct);
    /// <summary>
    /// The correction is POSTed to the purchase's correct sub-path, and the server's updated
    /// PurchaseDto is returned.
    /// </summary>
    public Task<PurchaseDto> CorrectPurchaseAsync(Guid purchaseId, CorrectPurchaseRequest request, CancellationToken ct = default) => SendAsync<PurchaseDto>(HttpMethod.Post, $"{ApiBasePath}/purchases/{purchaseId}/correct", request, ct);
    public Task<IReadOnlyList<PurchaseCorrectionDto>> GetPurchaseCorrectionsAsync(Guid purchaseId, CancellationToken ct = default) => GetAsync<IReadOnlyList<PurchaseCorrectionDto>>($"{ApiBasePath}/purchases/{purchaseId}/corrections", ct);

    /// <summary>
    /// Every filter is optional, and only the ones that are set become query pairs.
    /// </summary>
    public Task<IReadOnlyList<PurchaseReturnDto>> GetPurchaseReturnsAsync(string? search = null, DateOnly? from = null, DateOnly? to = null, bool? creditNotes = null, CancellationToken ct = default)
    {
        var query = new List<string>();
        // Blank or whitespace search text is left out. Other text is escaped, so "a b" is sent as
        // search=a%20b.
        if (!string.IsNullOrWhiteSpace(search)) query.Add("search=" + Uri.EscapeDataString(search));
        if (from is not null) query.Add($"from={from:yyyy-MM-dd}");
        if (to is not null) query.Add($"to={to:yyyy-MM-dd}");
        // The flag is written as lowercase true or false, not as .NET's True or False.
        if (creditNotes is not null) query.Add("creditNotes=" + (creditNotes.Value ? "true" : "false"));
        // With no filters set the path is sent with no ?. For example, search "x" and creditNotes
        // false give "api/v1/purchase-returns?search=x&creditNotes=false", joined in the order the
        // filters were checked.
        return GetAsync<IReadOnlyList<PurchaseReturnDto>>("api/v1/purchase-returns" + (query.Count > 0 ? "?" + string.Join('&', query) : ""), ct);
    }
    /// <summary>
    /// take is always written first so the optional text and supplierId parts can each start with
    /// &amp;. Text is trimmed before escaping, and blank text is left out.
    /// </summary>
    public Task<IReadOnlyList<PurchaseDto>> SearchPurchasesAsync(string? text, Guid? supplierId = null, int take = 20, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<PurchaseDto>>($"{ApiBasePath}/purchase-returns/purchases?take={take}{(string.IsNullOrWhiteSpace(text) ? "" : "&text=" + Uri.EscapeDataString(text.Trim()))}{(supplierId is { } id ? $"&supplierId={id}" : "")}", ct);
    /// <summary>
    /// The purchase for a return is read from the inventory receipts endpoint, not from the
    /// purchase-returns endpoints.
    /// </summary>
    public Task<PurchaseDto> GetPurchaseForReturnAsync(Guid purchaseId, CancellationToken ct = default) => GetAsync<PurchaseDto>($"{ApiBasePath}/inventory/receipts/{purchaseId}", ct);
    public Task<PurchaseReturnDto> GetPurchaseReturnAsync(Guid id, CancellationToken ct = default) => GetAsync<PurchaseReturnDto>($"{ApiBasePath}/purchase-returns/{id}", ct);
    public Task<ReturnablePurchaseDto> GetReturnablePurchaseAsync(Guid purchaseId, CancellationToken ct = default) => GetAsync<ReturnablePurchaseDto>($"{ApiBasePath}/purchase-returns/returnable/{purchaseId}", ct);
    /// <summary>
    /// Awaits the NextNumberDto and returns only its Number string.
    /// </summary>
    public async Task<string> PeekPurchaseReturnNumberAsync(CancellationToken ct = default) => (await GetAsync<NextNumberDto>("api/v1/purchase-returns/next-number", ct)).Number;
    public Task<PurchaseReturnDto> CreateSupplierCreditNoteAsync(CreateSupplierCreditNoteRequest request, CancellationToken ct = default) => SendAsync<PurchaseReturnDto>(HttpMethod.Post, "api/v1/purchase-returns/credit-notes", request, ct);
    public Task<PurchaseReturnDto> CreatePurchaseReturnAsync(CreatePurchaseReturnRequest request, CancellationToken ct = default) => SendAsync<PurchaseReturnDto>(HttpMethod.Post, "api/v1/purchase-returns", request, ct);

    public Task<OnboardingDto> GetOnboardingAsync(CancellationToken ct = default) => GetAsync<OnboardingDto>("api/v1/onboarding", ct);
    /// <summary>
    /// Returns the response body as raw bytes with no JSON deserialization.
    /// </summary>
    public async Task<byte[]> GetDiagnosticsAsync(CancellationToken ct = default)
    {
        // The using keeps the response alive until the byte read below has finished, and it is
        // disposed when the method returns.
        using var response = await SendCoreAsync(HttpMethod.Get, "api/v1/diagnostics", null, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public Task<IReadOnlyList<ProductBrandDto>> GetBrandsAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<ProductBrandDto>>("api/v1/brands", ct);
    /// <summary>
    /// Passes the "brands" resource segment, the optional id and the request to the shared Save
    /// helper.
    /// </summary>
    public Task<ProductBrandDto> SaveBrandAsync(Guid? id, SaveProductBrandRequest r, CancellationToken ct = default) => Save<ProductBrandDto>("brands", id, r, ct);
    public Task<IReadOnlyList<UnitDto>> GetUnitsAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<UnitDto>>("api/v1/units", ct);
    /// <summary>
    /// Same as brands, with the "units" resource segment.
    /// </summary>
    public Task<UnitDto> SaveUnitAsync(Guid? id, SaveUnitRequest r, CancellationToken ct = default) => Save<UnitDto>("units", id, r, ct);

    public async Task<byte[]> GetImportTemplateAsync(bool customers = false, CancellationToken ct = default)
    {
        // A false flag is passed to QueryString as null rather than false. Only true is handed
        // over as a value.
        using var response = await SendCoreAsync(HttpMethod.Get, "api/v1/import-template" + QueryString(("customers", customers ? true : null)), null, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Shares the upload path with the QR upload below. The "image" slot becomes the last URL
    /// segment.
    /// </summary>
    public Task<PaymentMethodDto> UploadPaymentMethodImageAsync(Guid id, Stream content, string fileName, CancellationToken ct = default)
        => UploadPaymentMethodFileAsync(id, "image", content, fileName, ct);

    /// <summary>
    /// Passes the "qr" slot, so the file is POSTed to payment-methods/{id}/qr.
    /// </summary>
    public Task<PaymentMethodDto> UploadPaymentMethodQrAsync(Guid id, Stream content, string fileName, CancellationToken ct = default)
        => UploadPaymentMethodFileAsync(id, "qr", content, fileName, ct);

    public Task<PaymentMethodDto> DeletePaymentMethodQrAsync(Guid id, CancellationToken ct = default)
        => SendAsync<PaymentMethodDto>(HttpMethod.Delete, $"{ApiBasePath}/payment-methods/{id}/qr", null, ct);

    /// <summary>
    /// The version goes into the v query parameter unescaped, so two versions give two different
    /// URLs. The caller must pass a value that is safe inside a URL.
    /// </summary>
    public string PaymentMethodQrUrl(Guid id, string version) => ImageBrowserUrl($"{ApiBasePath}/payment-methods/{id}/qr?v={version}");

    /// <summary>
    /// Sends one multipart part named "file" with the caller's file name, always labelled
    /// application/octet-stream whatever the real format. Disposing the form disposes the
    /// StreamContent, which disposes the caller's stream, so the stream cannot be reused after this
    /// call.
    /// </summary>
    private async Task<PaymentMethodDto> UploadPaymentMethodFileAsync(Guid id, string slot, Stream content, string fileName, CancellationToken ct)
    {
        using var form = new MultipartFormDataContent();
        var file = new StreamContent(content);
        file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "file", fileName);
        // The slot argument, "image" or "qr", picks the endpoint under the payment method.
        using var response = await SendCoreAsync(HttpMethod.Post, $"{ApiBasePath}/payment-methods/{id}/{slot}", form, ct);
        // The JSON result is read while the response is still undisposed inside the using scope.
        return await ReadAsync<PaymentMethodDto>(response, ct);
    }

    /// <summary>
    /// Removes the image slot and returns the updated payment method DTO.
    /// </summary>
    public Task<PaymentMethodDto> DeletePaymentMethodImageAsync(Guid id, CancellationToken ct = default) => SendAsync<PaymentMethodDto>(HttpMethod.Delete, $"{ApiBasePath}/payment-methods/{id}/image", null, ct);

    public string PaymentMethodImageUrl(Guid id, string version) => ImageBrowserUrl($"{ApiBasePath}/payment-methods/{id}/image?v={version}");

    public Task<IReadOnlyList<PayableRowDto>> GetPayablesAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<PayableRowDto>>("api/v1/payables", ct);
    public Task<SupplierAccountDto> GetSupplierAccountAsync(Guid supplierId, CancellationToken ct = default) => GetAsync<SupplierAccountDto>($"{ApiBasePath}/suppliers/{supplierId}/account", ct);
    public Task<SupplierPaymentDto> PaySupplierAsync(Guid supplierId, PaySupplierRequest r, CancellationToken ct = default) => SendAsync<SupplierPaymentDto>(HttpMethod.Post, $"{ApiBasePath}/suppliers/{supplierId}/payments", r, ct);
    /// <summary>
    /// Both supplierId, which may be null, and take, which defaults to 100, are passed to
    /// QueryString as name and value pairs.
    /// </summary>
    public Task<IReadOnlyList<SupplierPaymentDto>> GetSupplierPaymentsAsync(Guid? supplierId = null, int take = 100, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<SupplierPaymentDto>>("api/v1/supplier-payments" + QueryString(("supplierId", supplierId), ("take", take)), ct);

    /// <summary>
    /// Only ManualDebtKind.Receivable goes to the receivables prefix. Every other kind is sent to
    /// payables.
    /// </summary>
    public Task<ManualDebtDto> CreateManualDebtAsync(ManualDebtKind kind, CreateManualDebtRequest r, CancellationToken ct = default)
        => SendAsync<ManualDebtDto>(HttpMethod.Post, "api/v1/" + (kind == ManualDebtKind.Receivable ? "receivables" : "payables") + "/manual-debts", r, ct);
    /// <summary>
    /// The number is escaped because it is used as a path segment, so characters such as / or
    /// spaces cannot change the route.
    /// </summary>
    public Task<ManualDebtDto> GetManualDebtAsync(string number, CancellationToken ct = default) => GetAsync<ManualDebtDto>("api/v1/manual-debts/" + Uri.EscapeDataString(number), ct);

    public Task<IReadOnlyList<ReportSourceDto>> GetReportSourcesAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<ReportSourceDto>>("api/v1/report-sources", ct);
    public Task<IReadOnlyList<ReportTemplateSummaryDto>> GetReportTemplatesAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<ReportTemplateSummaryDto>>("api/v1/report-templates", ct);
    public Task<ReportTemplateDto> GetReportTemplateAsync(Guid id, CancellationToken ct = default) => GetAsync<ReportTemplateDto>($"{ApiBasePath}/report-templates/{id}", ct);
    public Task<ReportTemplateDto> CreateReportTemplateAsync(CreateReportTemplateRequest request, CancellationToken ct = default) => SendAsync<ReportTemplateDto>(HttpMethod.Post, "api/v1/report-templates", request, ct);
    public Task<ReportTemplateDto> SaveReportTemplateAsync(Guid id, SaveReportTemplateRequest request, CancellationToken ct = default) => SendAsync<ReportTemplateDto>(HttpMethod.Put, $"{ApiBasePath}/report-templates/{id}", request, ct);
    public Task<ReportTemplateDto> DuplicateReportTemplateAsync(Guid id, CancellationToken ct = default) => SendAsync<ReportTemplateDto>(HttpMethod.Post, $"{ApiBasePath}/report-templates/{id}/duplicate", null, ct);
    /// <summary>
    /// The non-generic SendAsync is used because a delete returns no DTO.
    /// </summary>
    public Task DeleteReportTemplateAsync(Guid id, CancellationToken ct = default) => SendAsync(HttpMethod.Delete, $"{ApiBasePath}/report-templates/{id}", null, ct);
    /// <summary>
    /// Rendered output comes back as raw bytes from the response body.
    /// </summary>
    public async Task<byte[]> RenderReportAsync(RenderReportRequest request, CancellationToken ct = default)
    {
        using var response = await SendCoreAsync(HttpMethod.Post, "api/v1/report-templates/render", request, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
    /// <summary>
    /// Returns null for HTTP 204 No Content, which lets callers tell "nothing rendered" apart from
    /// an empty byte array. Any other status that reaches this line is read as bytes.
    /// </summary>
    public async Task<byte[]?> RenderAssignedReportAsync(RenderAssignedReportRequest request, CancellationToken ct = default)
    {
        using var response = await SendCoreAsync(HttpMethod.Post, "api/v1/report-templates/render-assigned", request, ct);
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
    /// <summary>Vista previa real de un documento con un diseño POSIBLEMENTE aún no guardado.</summary>
    public async Task<byte[]> PreviewDocumentAsync(PreviewDocumentRequest request, CancellationToken ct = default)
    {
        // Posts the unsaved design in the request and returns the rendered bytes, like
        // RenderReportAsync.
        using var response = await SendCoreAsync(HttpMethod.Post, "api/v1/report-templates/preview-document", request, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
    /// <summary>El documento de la vista previa como datos de impresión.</summary>
    public Task<PrintDocumentDto> PreviewDocumentPrintAsync(PreviewDocumentRequest request, CancellationToken ct = default)
        => SendAsync<PrintDocumentDto>(HttpMethod.Post, "api/v1/report-templates/preview-document/print", request, ct);
    public Task<ReportTemplateDto> RestoreFactoryReportTemplateAsync(Guid id, CancellationToken ct = default) => SendAsync<ReportTemplateDto>(HttpMethod.Post, $"{ApiBasePath}/report-templates/{id}/restore-factory", null, ct);
    /// <summary>
    /// The ReportTemplateFile returned here is the same type ImportReportTemplateAsync accepts, so
    /// an exported template can be posted back to create a template.
    /// </summary>
    public Task<ReportTemplateFile> ExportReportTemplateAsync(Guid id, CancellationToken ct = default) => GetAsync<ReportTemplateFile>($"{ApiBasePath}/report-templates/{id}/export", ct);
    public Task<ReportTemplateDto> ImportReportTemplateAsync(ReportTemplateFile file, CancellationToken ct = default) => SendAsync<ReportTemplateDto>(HttpMethod.Post, "api/v1/report-templates/import", file, ct);

    public Task<IReadOnlyList<DocumentDesignDto>> GetDocumentDesignsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<DocumentDesignDto>>("api/v1/document-designs", ct);
    /// <summary>
    /// The PUT goes to the collection path with no id in the URL, so the request body carries the
    /// assignment.
    /// </summary>
    public Task AssignDocumentDesignAsync(AssignDocumentDesignRequest request, CancellationToken ct = default)
        => SendAsync(HttpMethod.Put, "api/v1/document-designs", request, ct);
}
