/*
 * Maps each operation of the central service to an HTTP verb and a relative route under api/v1. It
 * does this by implementing many narrow client interfaces on one partial class, so each caller can
 * depend on only the slice it needs. Reads go through GetAsync with a route. Writes go through
 * SendAsync with a method, a route and a body, or null when the operation carries none. The
 * accounting export and the bridge send call SendCoreAsync directly because they do not want a
 * deserialized result. Query strings are built in two ways: most routes pass name/value tuples to
 * QueryString, while the advance and analysis routes interpolate their parameters by hand.
 */
using System.Net.Http.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Cliente REST del servicio central.
/// </summary>
public sealed partial class LanverexApiClient : IAccountingClient, IDemoDataClient,           ILiveDashboardClient, IOfflineClient, IOfflineHeldClient, IRemoteDashboardClient, IRemoteAccessClient, IProductionClient,           IFraudClient, IAntifraudClient, IAttendanceClient, IAdvanceClient,           IHardwareBridge, IBusinessReportsClient, ICloudBackupClient, IBackupRestoreClient,           ICompanyClient,
    ISystemClient, ISetupClient, IAuthClient, IAdminClient, ICurrenciesClient, IDataResetClient,           ITrainingClient, IDeletionClient, IDesignedDocumentsClient, IDigitalPrinterClient,           IDisplayAdsClient, IDocumentSeriesClient, IEInvoiceClient, IFiscalDeviceClient,           IFreeFormClient, IHeldDocumentClient, IIntegrationsClient, ILabelScaleClient,           ILedgerClient, ILicenseClient, IMonitoringClient, ICampaignClient,           IPayrollClient, IPrivacyClient, IProductReportsClient,           IPromotionsClient, IPurchaseCorrectionClient, IPurchaseReturnClient, ICatalogMasterClient,           IPayablesClient, IOnboardingClient, IManualDebtClient, IReportDesignerClient, IRestaurantClient, ICatalogClient,           IInventoryClient, ICustomerClient, IPosClient, IReportsClient, ISettingsClient,           IDeviceRegisterClient, IStoreClient, ICatalogAdvancedClient, IInventoryAdvancedClient, ICommercialClient, IMessagingClient, ILabelClient, IPosExtrasClient,           IRetentionCertificatesClient,           ITerminalsClient, ISellersClient, ITaxSettingsClient, ITreasuryClient, ICashConceptsClient,
           IUpdateClient, IVoidClient, IInventoryVoucherClient, IWaitersClient, IWithholdingClient
{
    /// <summary>Cliente HTTP estándar.</summary>
    public const string HttpClientName = "lanverex-api";
    /// <summary>Cliente HTTP de timeout largo para operaciones pesadas.</summary>
    public const string LongHttpClientName = "lanverex-api-largo";
    /// <summary>Contrato de versión de API que este cliente entiende.</summary>
    public const string ApiVersionHeader = "X-Lanverex-Api-Version";

    // Instance state shared by every endpoint call of this client; none of the endpoint methods
    // below reads these fields directly, they only reach the server through the generic helpers.
    private IHttpClientFactory HttpClientFactory;
    private IServerEndpoint ServerEndpoint;
    private IAccessTokenProvider AccessTokenProvider;
    private IEnumerable<IApiRequestDecorator> RequestDecorators;

    private const string EInvoicePath = "api/v1/einvoice";
    private const string Pay = "api/v1/payroll";
    private const string RestaurantBase = "api/v1/restaurant";
    // Only the interpolated routes (held sales, fraud review, attendance close, advances, POS
    // helpers, analysis) build on this prefix; the other routes spell "api/v1" out literally, so
    // changing this value alone would split the client across two route prefixes.
    private const string ApiBasePath = "api/v1";
    private const string WaitersPath = "api/v1/restaurant/waiters";

    // ---------- Contabilidad ----------

    public Task<AccountingAccountsDto> GetAccountingAccountsAsync(CancellationToken ct = default)
        => GetAsync<AccountingAccountsDto>($"api/v1/accounting/accounts", ct);

    // PUT sends the whole accounts object as the body and returns the server's copy, so callers
    // should keep the returned value rather than the one they sent.
    public Task<AccountingAccountsDto> SaveAccountingAccountsAsync(
        AccountingAccountsDto accounts, CancellationToken ct = default)
        => SendAsync<AccountingAccountsDto>(HttpMethod.Put,
            $"api/v1/accounting/accounts", accounts, ct);

    // Takes the same from, to and electronic parameters as ExportAccountingAsync, so a preview and
    // an export built from the same arguments hit their endpoints with identical query strings.
    public Task<AccountingExportSummary> PreviewAccountingExportAsync(
        DateOnly from, DateOnly to, bool? electronic = null, CancellationToken ct = default)
        => GetAsync<AccountingExportSummary>(
            $"api/v1/accounting/preview" + QueryString(("from", from), ("to", to),
                ("electronic", electronic)), ct);

    // Returns the export as a byte array rather than a DTO, so the caller decides how to save or
    // open the file.
    public async Task<byte[]> ExportAccountingAsync(
        DateOnly from, DateOnly to, bool? electronic = null,
        CancellationToken ct = default)
    {
        // Goes to SendCoreAsync instead of GetAsync because the payload is read as raw bytes, not
        // deserialized; the using disposes the response only after the bytes below have been read.
        using var resp = await SendCoreAsync(HttpMethod.Get,
            $"api/v1/accounting/export" + QueryString(("from", from), ("to", to),
                ("electronic", electronic)), null, ct, false);
        // The whole export is buffered in memory before returning, so very large ranges grow the
        // array accordingly.
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    // ---------- Datos de demostración ----------

    public Task<DemoDataDto> GetDemoDataAsync(CancellationToken ct = default)
        => GetAsync<DemoDataDto>("api/v1/demo-data", ct);

    // Loading and removing demo data share one route and differ only by verb (POST versus DELETE);
    // both send no body and return the resulting demo-data state.
    public Task<DemoDataDto> LoadDemoDataAsync(CancellationToken ct = default)
        => SendAsync<DemoDataDto>(HttpMethod.Post, "api/v1/demo-data", null, ct);

    public Task<DemoDataDto> RemoveDemoDataAsync(CancellationToken ct = default)
        => SendAsync<DemoDataDto>(HttpMethod.Delete, "api/v1/demo-data", null, ct);

    // ---------- Tablero en vivo ----------

    public Task<LiveDashboardDto> GetLiveDashboardAsync(
        CancellationToken ct = default, SalesScope? scope = null)
        => GetAsync<LiveDashboardDto>(
            "api/v1/reports/live" + QueryString(("branchId", scope?.BranchId),
                ("registerId", scope?.RegisterId),
                ("sellerId", scope?.SellerId)), ct);

    /// <summary>Vista corporativa de la cadena.</summary>
    public Task<ChainDashboardDto?> GetChainDashboardAsync(CancellationToken ct = default)
        => GetAsync<ChainDashboardDto>("api/v1/reports/chain", ct);

    // ---------- POS sin conexión ----------

    public Task<OfflineSnapshotDto> GetOfflineSnapshotAsync(
        Guid registerId, bool newBlock, CancellationToken ct = default)
        => GetAsync<OfflineSnapshotDto>(
            "api/v1/pos/offline/snapshot" + QueryString(("registerId", registerId),
                ("newBlock", newBlock)), ct);

    // Upload and import post to different routes but return the same result type, so callers can
    // handle both outcomes with one code path.
    public Task<OfflineUploadResult> UploadOfflineSalesAsync(
        OfflineUploadRequest request, CancellationToken ct = default)
        => SendAsync<OfflineUploadResult>(HttpMethod.Post,
            "api/v1/pos/offline/sales", request, ct);

    public Task<OfflineUploadResult> ImportOfflineSalesAsync(
        OfflineImportRequest request, CancellationToken ct = default)
        => SendAsync<OfflineUploadResult>(HttpMethod.Post,
            "api/v1/pos/offline/import", request, ct);

    // Audit entries travel on their own route with their own result type, separate from the sales
    // upload above.
    public Task<OfflineAuditUploadResult> UploadOfflineAuditAsync(
        OfflineAuditUploadRequest request, CancellationToken ct = default)
        => SendAsync<OfflineAuditUploadResult>(HttpMethod.Post,
            "api/v1/pos/offline/audit", request, ct);

    // includeResolved defaults to false, so by default the query asks only for held sales that are
    // still open.
    public Task<IReadOnlyList<OfflineHeldSaleDto>> GetOfflineHeldAsync(
        bool includeResolved = false, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<OfflineHeldSaleDto>>(
            "api/v1/pos/offline/held" + QueryString(("includeResolved", includeResolved)), ct);

    // Retry sends no body; the held sale is identified only by its Guid in the path, interpolated
    // in the default hyphenated form.
    public Task<OfflineHeldSaleDto> RetryOfflineHeldAsync(
        Guid id, CancellationToken ct = default)
        => SendAsync<OfflineHeldSaleDto>(HttpMethod.Post,
            $"{ApiBasePath}/pos/offline/held/{id}/retry", null, ct);

    // Unlike retry, resolve carries a request body alongside the id in the path.
    public Task<OfflineHeldSaleDto> ResolveOfflineHeldAsync(
        Guid id, ResolveOfflineHeldRequest request, CancellationToken ct = default)
        => SendAsync<OfflineHeldSaleDto>(HttpMethod.Post,
            $"{ApiBasePath}/pos/offline/held/{id}/resolve", request, ct);

    // ---------- Acceso remoto ----------

    public Task<RemoteAccessDto> GetRemoteAccessAsync(CancellationToken ct = default)
        => GetAsync<RemoteAccessDto>("api/v1/system/remote-access", ct);

    // PUT replaces the remote-access settings with the request and returns the settings as the
    // server now holds them.
    public Task<RemoteAccessDto> SaveRemoteAccessAsync(
        SaveRemoteAccessRequest request, CancellationToken ct = default)
        => SendAsync<RemoteAccessDto>(HttpMethod.Put,
            "api/v1/system/remote-access", request, ct);

    // ---------- Tablero remoto ----------

    public Task<RemoteDashboardDto> GetRemoteDashboardAsync(CancellationToken ct = default)
        => GetAsync<RemoteDashboardDto>("api/v1/system/remote-dashboard", ct);

    public Task<RemoteDashboardDto> SaveRemoteDashboardAsync(
        SaveRemoteDashboardRequest request, CancellationToken ct = default)
        => SendAsync<RemoteDashboardDto>(HttpMethod.Put,
            "api/v1/system/remote-dashboard", request, ct);

    // Disabling reuses the settings route with DELETE and no body, and still returns the dashboard
    // settings afterwards.
    public Task<RemoteDashboardDto> DisableRemoteDashboardAsync(
        CancellationToken ct = default)
        => SendAsync<RemoteDashboardDto>(HttpMethod.Delete,
            "api/v1/system/remote-dashboard", null, ct);

    // The push is a separate POST sub-route with no body, distinct from saving the settings.
    public Task<RemoteDashboardDto> PushRemoteDashboardAsync(CancellationToken ct = default)
        => SendAsync<RemoteDashboardDto>(HttpMethod.Post,
            "api/v1/system/remote-dashboard/push", null, ct);

    // ---------- Producción ----------

    public Task<IReadOnlyList<ProducibleDto>> GetProduciblesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ProducibleDto>>("api/v1/production/producibles", ct);

    /// <summary>Proyección de la producción sin tocar stock — para mostrar antes de confirmar.</summary>
    public Task<ProductionPreviewDto> PreviewProductionAsync(
        ProduceRequest request, CancellationToken ct = default)
        => SendAsync<ProductionPreviewDto>(HttpMethod.Post,
            "api/v1/production/preview", request, ct);

    // Takes the same ProduceRequest as PreviewProductionAsync, so one request object can be
    // previewed and then confirmed unchanged.
    public Task<ProductionDto> ProduceAsync(ProduceRequest request, CancellationToken ct = default)
        => SendAsync<ProductionDto>(HttpMethod.Post, "api/v1/production", request, ct);

    // Lists productions for the from/to range passed as query parameters through QueryString.
    public Task<IReadOnlyList<ProductionDto>> GetProductionsAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<ProductionDto>>(
            "api/v1/production" + QueryString(("from", from), ("to", to)), ct);

    // ---------- Reglas de fraude ----------

    public Task<FraudRulesDto> GetFraudRulesAsync(CancellationToken ct = default)
        => GetAsync<FraudRulesDto>("api/v1/fraud/rules", ct);

    // PUT sends the full rules object and returns what the server stored.
    public Task<FraudRulesDto> SaveFraudRulesAsync(FraudRulesDto rules, CancellationToken ct = default)
        => SendAsync<FraudRulesDto>(HttpMethod.Put, "api/v1/fraud/rules", rules, ct);

    // ---------- Alertas y anti-fraude ----------

    public Task<IReadOnlyList<FraudAlertDto>> GetFraudAlertsAsync(
        DateOnly from, DateOnly to, bool pendingOnly, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<FraudAlertDto>>(
            "api/v1/fraud/alerts" + QueryString(("from", from), ("to", to), ("pending", pendingOnly)), ct);

    // The alert id goes in the path and the review decision in the body.
    public Task<FraudAlertDto> ReviewFraudAlertAsync(
        Guid id, ReviewFraudAlertRequest request, CancellationToken ct = default)
        => SendAsync<FraudAlertDto>(HttpMethod.Post, $"{ApiBasePath}/fraud/alerts/{id}/review", request, ct);

    /// <summary>Vuelve a correr los chequeos y devuelve el resultado numérico del servidor.</summary>
    public Task<int> CheckFraudNowAsync(CancellationToken ct = default)
        => SendAsync<int>(HttpMethod.Post, "api/v1/fraud/check", null, ct);

    // ---------- Listados anti-fraude ----------

    public Task<AntifraudOptionsDto> GetAntifraudOptionsAsync(CancellationToken ct = default)
        => GetAsync<AntifraudOptionsDto>("api/v1/antifraud/options", ct);

    // The filter travels as a POST body, not as a query string; passing the same AntifraudQuery
    // here and to GetAntifraudSummaryAsync keeps the list and its totals on the same filter.
    public Task<PagedResult<AntifraudRowDto>?> QueryAntifraudAsync(
        AntifraudQuery query, CancellationToken ct = default)
        => SendAsync<PagedResult<AntifraudRowDto>>(HttpMethod.Post, "api/v1/antifraud/query", query, ct);

    // Returns a nullable summary, so callers must handle a null result.
    public Task<AntifraudSummaryDto?> GetAntifraudSummaryAsync(
        AntifraudQuery query, CancellationToken ct = default)
        => SendAsync<AntifraudSummaryDto>(HttpMethod.Post, "api/v1/antifraud/summary", query, ct);

    // ---------- Asistencia ----------

    public Task<PunchResultDto> PunchAsync(PunchRequest request, CancellationToken ct = default)
        => SendAsync<PunchResultDto>(HttpMethod.Post, "api/v1/attendance/punch", request, ct);

    // The fingerprint punch uses its own route and request type, but yields the same
    // PunchResultDto as a plain punch.
    public Task<PunchResultDto> PunchWithFingerprintAsync(
        FingerprintPunchRequest request, CancellationToken ct = default)
        => SendAsync<PunchResultDto>(HttpMethod.Post, "api/v1/attendance/punch-fingerprint", request, ct);

    public Task<AttendanceReportDto> GetAttendanceAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<AttendanceReportDto>(
            "api/v1/attendance" + QueryString(("from", from), ("to", to)), ct);

    // The entry id goes in the path, and the result is nullable, unlike the punch methods above.
    public Task<AttendanceEntryDto?> CloseAttendanceAsync(
        Guid id, CloseAttendanceRequest request, CancellationToken ct = default)
        => SendAsync<AttendanceEntryDto>(HttpMethod.Post, $"{ApiBasePath}/attendance/{id}/close", request, ct);

    // ---------- Adelantos ----------

    public Task<IReadOnlyList<AdvanceBalanceDto>> GetAdvanceBalancesAsync(
        AdvancePartyKind party, bool pendingOnly, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<AdvanceBalanceDto>>(
            $"{ApiBasePath}/advances?party={party}&pendingOnly={pendingOnly}", ct);

    // party is interpolated with its enum name, and partyId as a Guid in the path; neither value
    // is URL-escaped here.
    public Task<IReadOnlyList<AdvanceDto>> GetAdvancesAsync(
        AdvancePartyKind party, Guid partyId, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<AdvanceDto>>(
            $"{ApiBasePath}/advances/parties/{partyId}?party={party}", ct);

    // A customer advance is posted under the customer route rather than the advances route, with
    // the customer id in the path.
    public Task<AdvanceDto> ReceiveCustomerAdvanceAsync(
        Guid customerId, ReceivePaymentRequest r, CancellationToken ct = default)
        => SendAsync<AdvanceDto>(HttpMethod.Post,
            $"{ApiBasePath}/customers/{customerId}/advances", r, ct);

    // The party kind travels in the query string while the advance details go in the body.
    public Task<AdvanceDto> GiveAdvanceAsync(
        AdvancePartyKind party, GiveAdvanceRequest r, CancellationToken ct = default)
        => SendAsync<AdvanceDto>(HttpMethod.Post,
            $"{ApiBasePath}/advances?party={party}", r, ct);

    // Applies advances for one party; the id goes in the path and the kind in the query, and the
    // updated balance comes back nullable.
    public Task<AdvanceBalanceDto?> ApplyAdvanceAsync(
        AdvancePartyKind party, Guid partyId, ApplyAdvanceRequest r,
        CancellationToken ct = default)
        => SendAsync<AdvanceBalanceDto>(HttpMethod.Post,
            $"{ApiBasePath}/advances/parties/{partyId}/apply?party={party}", r, ct);

    // Fetches the printable form of one advance by id.
    public Task<PrintDocumentDto?> GetAdvancePrintAsync(
        Guid id, CancellationToken ct = default)
        => GetAsync<PrintDocumentDto>($"{ApiBasePath}/advances/{id}/print", ct);

    // Helpers del modal de cobro/adelantos del POS.

    public Task<IReadOnlyList<NamedOption>?> GetCashSuppliersAsync(
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<NamedOption>>($"{ApiBasePath}/pos/suppliers", ct);

    // Supplies the employee options for the POS payment/advance modal, as does
    // GetCashSuppliersAsync for suppliers.
    public Task<IReadOnlyList<NamedOption>?> GetCashEmployeesAsync(
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<NamedOption>>($"{ApiBasePath}/pos/employees", ct);

    // ---------- Puente de hardware ----------

    public async Task SendRawAsync(
        string target, byte[] data, CancellationToken ct = default)
    {
        // Raw bytes are Base64-encoded into a JSON request because the body is an object, not a
        // byte stream; an empty array encodes to an empty string, a null array makes
        // Convert.ToBase64String throw before any request is sent, and the response is disposed
        // unread.
        using var resp = await SendCoreAsync(HttpMethod.Post, "api/v1/bridge/send",
            new BridgeSendRequest(target, Convert.ToBase64String(data)), ct, false);
    }

    /// <summary>Dispositivos del equipo del puente.</summary>
    public Task<BridgeDevicesDto?> GetBridgeDevicesAsync(CancellationToken ct = default)
        => GetAsync<BridgeDevicesDto>("api/v1/bridge/devices", ct);

    // ---------- Reportes de negocio ----------

    /// <summary>Centro de reportes (admin): corre cualquier reporte del catálogo por su
    /// clave con el filtro y el rango dados (vía POST para no toparse con el límite de
    /// longitud de URL).</summary>
    public Task<ReportTableDto> RunReportAsync(string key, ReportQuery query,
        CancellationToken ct = default)
        => SendAsync<ReportTableDto>(HttpMethod.Post, "api/v1/reports/run/" + Uri.EscapeDataString(key), query, ct);

    /// <summary>Catálogos para el filtro del centro de reportes.</summary>
    public Task<ReportFilterOptionsDto?> GetReportFiltersAsync(CancellationToken ct = default)
        => GetAsync<ReportFilterOptionsDto>("api/v1/reports/filters", ct);

    // registerId and sellerId come after the cancellation token, so callers pass them by name. The
    // route is built by hand: each null id adds nothing, and a supplied id appends "&name=<guid>".
    // For example, a branch id with electronic false gives
    // "...?from=..&to=..&branchId=<guid>&electronic=false".
    public Task<SalesAnalysisDto?> GetSalesAnalysisAsync(
        DateOnly from, DateOnly to, Guid? branchId = null, bool? electronic = null,
        CancellationToken ct = default,
        Guid? registerId = null, Guid? sellerId = null)
    {
        // The yyyy-MM-dd format pins the dates to year-month-day with zero padding, and the parts
        // are appended in the fixed order branch, register, seller, origin.
        var path = $"{ApiBasePath}/reports/analysis/sales?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}" +
                   $"{(branchId == null ? "" : $"&branchId={branchId}")}" +
                   $"{(registerId == null ? "" : $"&registerId={registerId}")}" +
                   $"{(sellerId == null ? "" : $"&sellerId={sellerId}")}" +
                   $"{Origin(electronic)}";
        return GetAsync<SalesAnalysisDto>(path, ct);
    }

    // Follows the same hand-built pattern as the sales analysis, with only the date range and the
    // origin filter.
    public Task<PurchaseAnalysisDto?> GetPurchaseAnalysisAsync(
        DateOnly from, DateOnly to, bool? electronic = null,
        CancellationToken ct = default)
    {
        var path = $"{ApiBasePath}/reports/analysis/purchases?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}" +
                   $"{Origin(electronic)}";
        return GetAsync<PurchaseAnalysisDto>(path, ct);
    }

    // Writes the flag in lowercase ("true"/"false") and returns an empty string for null, so "all
    // origins" sends no electronic parameter at all.
    private static string Origin(bool? electronic)
        => electronic is null ? "" : "&electronic=" + (electronic.Value ? "true" : "false");

    // ---------- Backups locales ----------

    public Task<IReadOnlyList<LocalBackupFileDto>> GetLocalBackupFilesAsync(
        CancellationToken ct = default)
        => GetAsync<IReadOnlyList<LocalBackupFileDto>>("api/v1/backup/files", ct);

    // Restores from a local backup file chosen in the request body; the result is nullable.
    public Task<RestoreResultDto?> RestoreLocalBackupAsync(
        RestoreLocalBackupRequest request, CancellationToken ct = default)
        => SendAsync<RestoreResultDto>(HttpMethod.Post,
            "api/v1/backup/files/restore", request, ct);

    // ---------- Backups en la nube ----------

    public Task<CloudBackupStatusDto> GetCloudBackupStatusAsync(CancellationToken ct = default)
        => GetAsync<CloudBackupStatusDto>("api/v1/cloud-backups/status", ct)!;

    // The null-forgiving operator only silences the compiler's nullability warning; it adds no
    // runtime check, so a null body would still reach the caller.
    public Task<IReadOnlyList<CloudBackupDto>> GetCloudBackupsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CloudBackupDto>>("api/v1/cloud-backups", ct)!;

    // The upload takes no body and returns the updated backup status, which may be null.
    public Task<CloudBackupStatusDto?> UploadCloudBackupAsync(CancellationToken ct = default)
        => SendAsync<CloudBackupStatusDto>(HttpMethod.Post, "api/v1/cloud-backups/upload", null, ct);

    // The recovery key and the optional restore code go in a JSON body, not in the URL, so they do
    // not appear in the query string; restoreCode stays null when the caller omits it.
    public Task<RestoreResultDto?> RestoreCloudBackupAsync(
        Guid id, string recoveryKey, string? restoreCode = null, CancellationToken ct = default)
        => SendAsync<RestoreResultDto>(HttpMethod.Post,
            $"api/v1/cloud-backups/{id}/restore",
            new RestoreCloudBackupRequest(recoveryKey, restoreCode), ct);

    // Fetches the recovery key that RestoreCloudBackupAsync expects as its recoveryKey argument.
    public Task<RecoveryKeyDto?> GetRecoveryKeyAsync(CancellationToken ct = default)
        => GetAsync<RecoveryKeyDto>("api/v1/cloud-backups/recovery-key", ct);

    // ---------- Empresas ----------

    public Task<IReadOnlyList<CompanyEntryDto>> GetCompaniesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CompanyEntryDto>>("api/v1/empresas", ct);

    /// <summary>Resumen administrativo de las empresas.</summary>
    public Task<CompaniesOverviewDto> GetCompaniesAdminAsync(CancellationToken ct = default)
        => GetAsync<CompaniesOverviewDto>("api/v1/empresas/admin", ct)!;
}
