/*
 * Maps typed client calls onto the server's REST routes for digital printing, customer-display
 * ads, document numbering, electronic invoicing, fiscal devices, control-number ranges, held
 * documents, purchase intake, quotes, integrations and label scales. Most members are one-line
 * wrappers that build a route under ApiBasePath or EInvoicePath and pass it to the class's
 * GetAsync or SendAsync helpers, with QueryString adding optional parameters. Save methods that
 * take a nullable id POST to the collection route when the id is null and PUT to the item route
 * otherwise. Members that need the raw response call SendCoreAsync directly and then read or
 * inspect it themselves: the multipart ad upload, the sale-to-document lookup, and the XML
 * download.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Lanverex.Contracts;
namespace Lanverex.Client;

public sealed partial class LanverexApiClient : IAccountingClient, IDemoDataClient, ILiveDashboardClient, IOfflineClient,
    IOfflineHeldClient, IRemoteDashboardClient, IRemoteAccessClient, IProductionClient, IFraudClient,
    IAntifraudClient, IAttendanceClient, IAdvanceClient, IHardwareBridge, IBusinessReportsClient, ICloudBackupClient,
    IBackupRestoreClient, ICompanyClient, ISystemClient, ISetupClient, IAuthClient, IAdminClient, ICurrenciesClient,
    IDataResetClient, ITrainingClient, IDeletionClient, IDesignedDocumentsClient, IDigitalPrinterClient, IDisplayAdsClient,
    IDocumentSeriesClient, IEInvoiceClient, IFiscalDeviceClient,
    IFreeFormClient, IHeldDocumentClient, IIntegrationsClient, ILabelScaleClient, ILedgerClient, ILicenseClient, IMonitoringClient,
    ICampaignClient, IPayrollClient, IPrivacyClient, IProductReportsClient, IPromotionsClient, IPurchaseCorrectionClient,
    IPurchaseReturnClient, ICatalogMasterClient, IPayablesClient, IOnboardingClient, IManualDebtClient, IReportDesignerClient,
    IRestaurantClient, ICatalogClient, IInventoryClient, ICustomerClient, IPosClient, IReportsClient, ISettingsClient,
    IDeviceRegisterClient, IStoreClient, ICatalogAdvancedClient, IInventoryAdvancedClient, ICommercialClient,
    IMessagingClient, ILabelClient, IPosExtrasClient, IRetentionCertificatesClient, ITerminalsClient, ISellersClient, ITaxSettingsClient,
    ITreasuryClient, ICashConceptsClient, IUpdateClient, IVoidClient, IInventoryVoucherClient, IWaitersClient, IWithholdingClient
{
    #region Digital printer

    // Replaces the stored printer settings with a PUT and returns the settings as the server
    // echoes them back.
    public Task<DigitalPrinterSettingsDto> SaveDigitalPrinterSettingsAsync(SaveDigitalPrinterSettingsRequest request, CancellationToken ct = default) =>
        SendAsync<DigitalPrinterSettingsDto>(HttpMethod.Put, $"{ApiBasePath}/digital-printer/settings", request, ct);

    // Asks the server to run a printer test with no request body and returns the outcome it
    // reports.
    public Task<DigitalPrinterTestDto> TestDigitalPrinterAsync(CancellationToken ct = default) =>
        SendAsync<DigitalPrinterTestDto>(HttpMethod.Post, $"{ApiBasePath}/digital-printer/settings/test", null, ct);

    // The flag is written as lowercase "true" or "false" by hand because bool.ToString would give
    // "True" or "False".
    public Task<IReadOnlyList<DigitalDocumentDto>> GetDigitalDocumentsAsync(bool onlyProblems, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<DigitalDocumentDto>>($"{ApiBasePath}/digital-printer/documents?onlyProblems={(onlyProblems ? "true" : "false")}", ct);

    // Re-queues one digital document by id through a bodiless POST to its retry route and returns
    // its updated state.
    public Task<DigitalDocumentDto> RetryDigitalDocumentAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<DigitalDocumentDto>(HttpMethod.Post, $"{ApiBasePath}/digital-printer/documents/{id}/retry", null, ct);
    #endregion
    #region Display ads
    // Lists every configured display ad with no filter.
    public Task<IReadOnlyList<DisplayAdDto>> GetDisplayAdsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<DisplayAdDto>>($"{ApiBasePath}/display-ads", ct);

    // Uploads an ad file and its metadata as one multipart form instead of a JSON body, which is
    // why this member builds the content itself and calls SendCoreAsync.
    public async Task<DisplayAdDto> UploadDisplayAdAsync(Stream content, string fileName, SaveDisplayAdRequest r, CancellationToken ct = default)
    {
        using var form = new MultipartFormDataContent();
        // Disposing this StreamContent at the end of the method also disposes the caller's stream,
        // so the caller cannot reuse it afterwards.
        using var file = new StreamContent(content);
        // The part is labelled as generic binary whatever the file name's extension is.
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The file part goes under the form field "file", with the caller's file name as its file
        // name.
        form.Add(file, "file", fileName);
        form.Add(new StringContent(r.Title), "title");
        // The invariant culture keeps the number's text the same whatever culture the client
        // machine runs in.
        form.Add(new StringContent(r.DurationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture)), "durationSeconds");
        form.Add(new StringContent(r.IsActive ? "true" : "false"), "isActive");
        // The branch field is added only when BranchId has a value; a null BranchId leaves the
        // field out of the form.
        if (r.BranchId is Guid b) form.Add(new StringContent(b.ToString()), "branchId");
        // The response is disposed when the method returns, so ReadAsync must finish reading the
        // body before that.
        using var response = await SendCoreAsync(HttpMethod.Post, $"{ApiBasePath}/display-ads", form, ct);
        return await ReadAsync<DisplayAdDto>(response, ct);
    }

    // Updates an existing ad's metadata by id as JSON; replacing the file itself goes through the
    // multipart upload instead.
    public Task<DisplayAdDto> SaveDisplayAdAsync(Guid id, SaveDisplayAdRequest r, CancellationToken ct = default) =>
        SendAsync<DisplayAdDto>(HttpMethod.Put, $"{ApiBasePath}/display-ads/{id}", r, ct);

    // Sends the new ordering in one PUT and returns the whole reordered list rather than a single
    // ad.
    public Task<IReadOnlyList<DisplayAdDto>> ReorderDisplayAdsAsync(ReorderDisplayAdsRequest r, CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<DisplayAdDto>>(HttpMethod.Put, $"{ApiBasePath}/display-ads/order", r, ct);

    // The optional register id goes out under the query name "caja".
    public Task<DisplayPlaylistDto> GetDisplayPlaylistAsync(Guid? registerId, CancellationToken ct = default) =>
        GetAsync<DisplayPlaylistDto>($"{ApiBasePath}/pos/display-playlist" + QueryString(("caja", registerId)), ct);

    /// <summary>Browser URL for an ad's file bytes, tagged with its version.</summary>
    public string DisplayAdFileUrl(Guid id, string version) =>
        BrowserUrl($"{ApiBasePath}/display-ads/{id}/file?v={version}");
    #endregion
    #region Document series
    // Returns all document series in one call.
    public Task<IReadOnlyList<DocumentSeriesDto>> GetDocumentSeriesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<DocumentSeriesDto>>($"{ApiBasePath}/document-series", ct);

    // The enum is cast to int, so the route carries its numeric value; a kind whose underlying
    // value is 3 requests .../document-series/3/next.
    public Task<NextNumberDto> PeekDocumentNumberAsync(NumberedDocument kind, CancellationToken ct = default) =>
        GetAsync<NextNumberDto>($"{ApiBasePath}/document-series/{(int)kind}/next", ct);

    // Saves prefixes for several series in one PUT and returns the full series list afterwards.
    public Task<IReadOnlyList<DocumentSeriesDto>> SaveDocumentPrefixesAsync(SaveDocumentPrefixesRequest request,
        CancellationToken ct = default) =>
        SendAsync<IReadOnlyList<DocumentSeriesDto>>(HttpMethod.Put, $"{ApiBasePath}/document-series", request, ct);
    #endregion
    #region Electronic invoicing

    // registerId is optional. A null value stays null when it is passed to QueryString.
    public Task<EInvoiceStatusDto> GetStatusAsync(Guid? registerId = null, CancellationToken ct = default) =>
        GetAsync<EInvoiceStatusDto>($"{EInvoicePath}/status" + QueryString(("registerId", registerId)), ct);

    // Reads the stored electronic-invoicing settings.
    public Task<EInvoiceSettingsDto> GetSettingsAsync(CancellationToken ct = default) =>
        GetAsync<EInvoiceSettingsDto>($"{EInvoicePath}/settings", ct);

    // Replaces those settings and returns the saved copy.
    public Task<EInvoiceSettingsDto> SaveSettingsAsync(SaveEInvoiceSettingsRequest r, CancellationToken ct = default) =>
        SendAsync<EInvoiceSettingsDto>(HttpMethod.Put, $"{EInvoicePath}/settings", r, ct);

    // Runs the provider connection test through a bodiless POST.
    public Task<EInvoiceTestResultDto> TestConnectionAsync(CancellationToken ct = default) =>
        SendAsync<EInvoiceTestResultDto>(HttpMethod.Post, $"{EInvoicePath}/settings/test", null, ct);

    // Lists the locally stored numbering ranges.
    public Task<IReadOnlyList<NumberingRangeDto>> GetRangesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<NumberingRangeDto>>($"{EInvoicePath}/ranges", ct);

    // Fetches resolutions from the provider route, which lives under /ranges but is a separate
    // endpoint from the local list.
    public Task<IReadOnlyList<ProviderResolutionDto>> GetProviderResolutionsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ProviderResolutionDto>>($"{EInvoicePath}/ranges/provider", ct);

    // A null id creates a range with POST; otherwise the range at that id is updated with PUT.
    public Task<NumberingRangeDto> SaveRangeAsync(Guid? id, SaveNumberingRangeRequest r, CancellationToken ct = default) =>
        id is null ? SendAsync<NumberingRangeDto>(HttpMethod.Post, $"{EInvoicePath}/ranges", r, ct)
                   : SendAsync<NumberingRangeDto>(HttpMethod.Put, $"{EInvoicePath}/ranges/{id.Value}", r, ct);

    // Dates are formatted as four-digit year, two-digit month and two-digit day, so any time of
    // day is dropped; a null From or To stays null through the ?. operator.
    public Task<PagedResult<ElectronicDocumentDto>> GetDocumentsAsync(ElectronicDocumentsQuery q, CancellationToken ct = default) =>
        GetAsync<PagedResult<ElectronicDocumentDto>>($"{EInvoicePath}/documents" + QueryString(
            ("from", q.From?.ToString("yyyy-MM-dd")), ("to", q.To?.ToString("yyyy-MM-dd")),
            ("status", q.Status), ("kind", q.Kind), ("search", q.Search), ("skip", q.Skip), ("take", q.Take)), ct);

    // Looks up the electronic document tied to a sale, if one exists.
    public async Task<ElectronicDocumentDto?> GetDocumentForSaleAsync(Guid saleId, CancellationToken ct = default)
    {
        using var response = await SendCoreAsync(HttpMethod.Get, $"{EInvoicePath}/sales/{saleId}", null, ct);
        // A 204 No Content reply means the sale has no document and becomes null; any other status
        // goes to ReadAsync.
        return response.StatusCode == System.Net.HttpStatusCode.NoContent ? null : await ReadAsync<ElectronicDocumentDto>(response, ct);
    }

    // correctedCustomer becomes the JSON body and may be null when the document is retried with
    // its existing customer data.
    public Task<ElectronicDocumentDto> RetryAsync(Guid documentId, EInvoiceCustomerInput? correctedCustomer, CancellationToken ct = default) =>
        SendAsync<ElectronicDocumentDto>(HttpMethod.Post, $"{EInvoicePath}/documents/{documentId}/retry", correctedCustomer, ct);

    // Reads renumbering info with GET on the same route that RenumberAsync posts to.
    public Task<EInvoiceRenumberInfoDto> GetRenumberInfoAsync(Guid documentId, CancellationToken ct = default) =>
        GetAsync<EInvoiceRenumberInfoDto>($"{EInvoicePath}/documents/{documentId}/renumber", ct);
    // Posts the renumber request to the route GetRenumberInfoAsync reads from.
    public Task<ElectronicDocumentDto> RenumberAsync(Guid documentId, RenumberEInvoiceRequest r, CancellationToken ct = default) =>
        SendAsync<ElectronicDocumentDto>(HttpMethod.Post, $"{EInvoicePath}/documents/{documentId}/renumber", r, ct);

    // Turns a sale into an invoice by posting to the sale's invoice route, not to a document
    // route.
    public Task<ElectronicDocumentDto> ConvertToInvoiceAsync(Guid saleId, ConvertToInvoiceRequest r, CancellationToken ct = default) =>
        SendAsync<ElectronicDocumentDto>(HttpMethod.Post, $"{EInvoicePath}/sales/{saleId}/invoice", r, ct);

    // The optional address travels in the query string, not in a body; the POST itself has no
    // body.
    public Task<SendResultDto> EmailAsync(Guid documentId, string? email, CancellationToken ct = default) =>
        SendAsync<SendResultDto>(HttpMethod.Post, $"{EInvoicePath}/documents/{documentId}/email" + QueryString(("email", email)), null, ct);

    // GET on this route reads the sale's email details; ResendSaleEmailAsync posts to the same
    // route.
    public Task<SaleEmailDto> GetSaleEmailAsync(Guid saleId, CancellationToken ct = default) =>
        GetAsync<SaleEmailDto>($"{EInvoicePath}/sales/{saleId}/email", ct);

    // Resends the sale's email by POSTing the request to the same route that GetSaleEmailAsync
    // reads.
    public Task<SendResultDto> ResendSaleEmailAsync(Guid saleId, ResendSaleEmailRequest r, CancellationToken ct = default) =>
        SendAsync<SendResultDto>(HttpMethod.Post, $"{EInvoicePath}/sales/{saleId}/email", r, ct);

    // Lists the recorded exchanges for one electronic document.
    public Task<IReadOnlyList<ElectronicExchangeDto>> GetExchangesAsync(Guid documentId, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ElectronicExchangeDto>>($"{EInvoicePath}/documents/{documentId}/exchanges", ct);

    // Returns the XML as raw bytes with no JSON step, so the caller receives exactly what the
    // server sent.
    public async Task<byte[]> DownloadXmlAsync(Guid documentId, CancellationToken ct = default)
    {
        using var response = await SendCoreAsync(HttpMethod.Get, $"{EInvoicePath}/documents/{documentId}/xml", null, ct);
        // The body is read fully into memory before the response is disposed.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // Uses the non-generic SendAsync, so no response body is read; the flag goes into the query
    // string.
    public Task SetRegisterDefaultAsync(Guid registerId, bool sendToDian, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Put, $"{EInvoicePath}/registers/{registerId}/default" + QueryString(("sendToDian", sendToDian)), null, ct);
    #endregion

    // The Guid is interpolated directly; its default text form holds only hex digits and hyphens.
    public Task<IReadOnlyList<FiscalDevicePendingDto>> GetPendingAsync(Guid registerId, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<FiscalDevicePendingDto>>($"{ApiBasePath}/fiscal-device/pending?registerId={registerId}", ct);

    // Fetches the fiscal document for a sale by the sale's id.
    public Task<FiscalDocumentDto> GetDocumentAsync(Guid saleId, CancellationToken ct = default) =>
        GetAsync<FiscalDocumentDto>($"{ApiBasePath}/fiscal-device/{saleId}/document", ct);

    // Confirm and FailAsync both post to a per-sale route and return no body.
    public Task ConfirmAsync(Guid saleId, ConfirmFiscalDeviceRequest request, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{ApiBasePath}/fiscal-device/{saleId}/confirm", request, ct);

    // Reports a fiscal-device failure for the sale, carrying the request details as the body.
    public Task FailAsync(Guid saleId, FailFiscalDeviceRequest request, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{ApiBasePath}/fiscal-device/{saleId}/fail", request, ct);
    // Control number ranges live directly under the free-forms route, with no "/ranges" suffix.
    public Task<IReadOnlyList<ControlNumberRangeDto>> GetControlRangesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ControlNumberRangeDto>>($"{ApiBasePath}/free-forms", ct);

    // A null id creates a control range with POST; otherwise the range at that id is updated with
    // PUT.
    public Task<ControlNumberRangeDto> SaveControlRangeAsync(Guid? id, SaveControlNumberRangeRequest request, CancellationToken ct = default) =>
        id is null ? SendAsync<ControlNumberRangeDto>(HttpMethod.Post, $"{ApiBasePath}/free-forms", request, ct)
                   : SendAsync<ControlNumberRangeDto>(HttpMethod.Put, $"{ApiBasePath}/free-forms/{id.Value}", request, ct);
    // Held documents sit directly under the API base
    public Task<IReadOnlyList<HeldDocumentDto>> GetHeldDocumentsAsync(HeldDocumentKind? kind, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<HeldDocumentDto>>($"{ApiBasePath}/held-documents" + QueryString(("kind", kind)), ct);

    public Task<HeldDocumentDto> GetHeldDocumentAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<HeldDocumentDto>($"{ApiBasePath}/held-documents/{id}", ct);

    // A null id stores a new held document; otherwise the one at that id is overwritten with PUT.
    public Task<HeldDocumentDto> SaveHeldDocumentAsync(Guid? id, SaveHeldDocumentRequest r, CancellationToken ct = default) =>
        id is null ? SendAsync<HeldDocumentDto>(HttpMethod.Post, $"{ApiBasePath}/held-documents", r, ct)
                   : SendAsync<HeldDocumentDto>(HttpMethod.Put, $"{ApiBasePath}/held-documents/{id.Value}", r, ct);

    // Deletes by id and reads no response body.
    public Task DeleteHeldDocumentAsync(Guid id, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Delete, $"{ApiBasePath}/held-documents/{id}", null, ct);
    /// <summary>Purchase intake info for one product.</summary>
    public Task<PurchaseProductInfoDto> GetPurchaseProductInfoAsync(Guid productId, Guid? warehouseId, CancellationToken ct = default) =>
        GetAsync<PurchaseProductInfoDto>($"{ApiBasePath}/inventory/purchase-info/{productId}" + QueryString(("warehouseId", warehouseId)), ct);

    /// <summary>A purchase receipt by its id.</summary>
    public Task<PurchaseDto?> GetPurchaseAsync(Guid id, CancellationToken ct = default) =>
        GetAsync<PurchaseDto>($"{ApiBasePath}/inventory/receipts/{id}", ct);

    // Fetches the next receipt number from its own route under the receipts path.
    public Task<NextNumberDto> PeekPurchaseNumberAsync(CancellationToken ct = default) =>
        GetAsync<NextNumberDto>($"{ApiBasePath}/inventory/receipts/next-number", ct);
    // Creates a quote from a sheet request and returns the stored quote.
    public Task<QuoteDto> CreateQuoteAsync(SaveQuoteSheetRequest r, CancellationToken ct = default) =>
        SendAsync<QuoteDto>(HttpMethod.Post, $"{ApiBasePath}/quotes", r, ct);
    // customerId is optional and is passed to QueryString even when null.
    public Task<CustomerPriceDto> GetCustomerPriceAsync(Guid productId, Guid? customerId, CancellationToken ct = default) =>
        GetAsync<CustomerPriceDto>($"{ApiBasePath}/quotes/price/{productId}" + QueryString(("customerId", customerId)), ct);
    // Lists all integrations.
    public Task<IReadOnlyList<IntegrationDto>> GetIntegrationsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<IntegrationDto>>($"{ApiBasePath}/integrations", ct);
    // Creating returns IntegrationKeyDto, a different type from the IntegrationDto that updates
    // return.
    public Task<IntegrationKeyDto> CreateIntegrationAsync(SaveIntegrationRequest r, CancellationToken ct = default) =>
        SendAsync<IntegrationKeyDto>(HttpMethod.Post, $"{ApiBasePath}/integrations", r, ct);
    // Updates an integration by id and returns IntegrationDto rather than the key type.
    public Task<IntegrationDto> UpdateIntegrationAsync(Guid id, SaveIntegrationRequest r, CancellationToken ct = default) =>
        SendAsync<IntegrationDto>(HttpMethod.Put, $"{ApiBasePath}/integrations/{id}", r, ct);
    // Rotation also returns the key type, so a new key can be read from its result.
    public Task<IntegrationKeyDto> RotateIntegrationKeyAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<IntegrationKeyDto>(HttpMethod.Post, $"{ApiBasePath}/integrations/{id}/rotate", null, ct);
    // The flag is written in lowercase by hand, as in the other boolean query strings.
    public Task<IntegrationDto> SetIntegrationActiveAsync(Guid id, bool active, CancellationToken ct = default) =>
        SendAsync<IntegrationDto>(HttpMethod.Post, $"{ApiBasePath}/integrations/{id}/active?active={(active ? "true" : "false")}", null, ct);
    // Revokes through its own POST route rather than through SetIntegrationActiveAsync.
    public Task<IntegrationDto> RevokeIntegrationAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<IntegrationDto>(HttpMethod.Post, $"{ApiBasePath}/integrations/{id}/revoke", null, ct);
    // The route is a literal string here, not built from ApiBasePath.
    public Task<IReadOnlyList<LabelScaleDto>> GetLabelScalesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<LabelScaleDto>>("api/v1/label-scales", ct);

    // A null id creates a scale with POST; otherwise the scale at that id is updated with PUT.
    public Task<LabelScaleDto> SaveLabelScaleAsync(Guid? id, SaveLabelScaleRequest request, CancellationToken ct = default) =>
        id is null ? SendAsync<LabelScaleDto>(HttpMethod.Post, $"{ApiBasePath}/label-scales", request, ct) : SendAsync<LabelScaleDto>(HttpMethod.Put, $"{ApiBasePath}/label-scales/{id.Value}", request, ct);

    // Tests the scale with the unsaved request body, so settings can be tried before they are
    // stored.
    public Task<LabelScaleActionResult> TestLabelScaleAsync(SaveLabelScaleRequest request, CancellationToken ct = default) =>
        SendAsync<LabelScaleActionResult>(HttpMethod.Post, $"{ApiBasePath}/label-scales/test", request, ct);

    // scaleId is appended with "&" because the query already begins with "?all="; with all=false
    // and an id the route becomes send?all=false&scaleId=<id>, and without an id only all is sent.
    public Task<LabelScaleActionResult> SendToLabelScaleAsync(Guid? scaleId, bool all, CancellationToken ct = default) =>
        SendAsync<LabelScaleActionResult>(HttpMethod.Post, $"{ApiBasePath}/label-scales/send?all={(all ? "true" : "false")}" + (scaleId is null ? string.Empty : $"&scaleId={scaleId.Value}"), null, ct);
}
