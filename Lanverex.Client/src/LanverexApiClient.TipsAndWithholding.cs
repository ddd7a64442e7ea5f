/*
 * Adds to the typed REST client the calls for waiter performance, products sold per waiter and tip
 * settlement, and for withholding vouchers, their PDFs and a per-period file. Each method builds a
 * relative URL from ApiBasePath or WaitersPath plus query parameters and passes it to this partial
 * class's GetAsync or SendAsync, whose deserialized result it returns. Date ranges always travel
 * as from and to in yyyy-MM-dd form.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Cliente HTTP tipado de la API REST de LANVEREX.
/// </summary>
public sealed partial class LanverexApiClient :
    IAccountingClient, IDemoDataClient, ILiveDashboardClient, IOfflineClient, IOfflineHeldClient, IRemoteDashboardClient, IRemoteAccessClient, IProductionClient, IFraudClient, IAntifraudClient,
    IAttendanceClient, IAdvanceClient, IHardwareBridge, IBusinessReportsClient, ICloudBackupClient, IBackupRestoreClient, ICompanyClient, ISystemClient, ISetupClient, IAuthClient, IAdminClient, ICurrenciesClient, IDataResetClient, ITrainingClient, IDeletionClient, IDesignedDocumentsClient,
    IDigitalPrinterClient, IDisplayAdsClient, IDocumentSeriesClient, IEInvoiceClient, IFiscalDeviceClient, IFreeFormClient, IHeldDocumentClient, IIntegrationsClient, ILabelScaleClient, ILedgerClient, ILicenseClient, IMonitoringClient, ICampaignClient, IPayrollClient, IPrivacyClient, IProductReportsClient, IPromotionsClient, IPurchaseCorrectionClient, IPurchaseReturnClient,
    ICatalogMasterClient, IPayablesClient, IOnboardingClient, IManualDebtClient,
    IReportDesignerClient,
    IRestaurantClient, ICatalogClient, IInventoryClient, ICustomerClient, IPosClient, IReportsClient, ISettingsClient, IDeviceRegisterClient,
    IStoreClient, ICatalogAdvancedClient, IInventoryAdvancedClient,
    ICommercialClient, IMessagingClient, ILabelClient, IPosExtrasClient,
    IRetentionCertificatesClient, ITerminalsClient, ISellersClient, ITaxSettingsClient, ITreasuryClient, ICashConceptsClient, IUpdateClient, IVoidClient, IInventoryVoucherClient, IWaitersClient, IWithholdingClient
{
    /// <summary>
    /// Both ends of the range go as calendar days; for 1 March to 31 March the query is
    /// from=2024-03-01&amp;to=2024-03-31 for that year.
    /// </summary>
    public Task<WaiterPerformanceDto> GetWaiterPerformanceAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<WaiterPerformanceDto>($"{WaitersPath}/performance?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}", ct);

    /// <summary>
    /// The waiterId parameter is appended only when a value is given; with null the query carries
    /// just the date range.
    /// </summary>
    public Task<IReadOnlyList<WaiterProductRow>> GetWaiterProductsAsync(Guid? waiterId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<WaiterProductRow>>(
            $"{WaitersPath}/products?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}{(waiterId is { } _w ? $"&waiterId={_w}" : "")}", ct);

    public Task<TipSettlementDto> GetTipSettlementAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<TipSettlementDto>($"{WaitersPath}/tips?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}", ct);

    /// <summary>
    /// The tip payment returns the resulting settlement.
    /// </summary>
    public Task<TipSettlementDto> PayTipsAsync(PayTipsRequest request, CancellationToken ct = default)
        => SendAsync<TipSettlementDto>(HttpMethod.Post, $"{ApiBasePath}/restaurant/waiters/tips/pay", request, ct);
    // Comprobantes de retención.
    private static string Day(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// The kind goes into the query as the enum's text form.
    /// </summary>
    public Task<IReadOnlyList<WithholdingVoucherDto>> GetWithholdingVouchersAsync(WithholdingVoucherType kind, DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<IReadOnlyList<WithholdingVoucherDto>>($"{ApiBasePath}/withholding-vouchers?kind={kind}&from={Day(from)}&to={Day(to)}", ct);

    /// <summary>
    /// The voucher id goes in the path, so one call fetches one voucher's PDF as a
    /// GeneratedFileDto.
    /// </summary>
    public Task<GeneratedFileDto> GetWithholdingVoucherPdfAsync(Guid id, CancellationToken ct = default)
        => GetAsync<GeneratedFileDto>($"{ApiBasePath}/withholding-vouchers/{id}/pdf", ct);

    public Task<GeneratedFileDto> GetWithholdingFileAsync(WithholdingVoucherType kind, DateOnly from, DateOnly to, CancellationToken ct = default)
        => GetAsync<GeneratedFileDto>($"{ApiBasePath}/withholding-vouchers/file?kind={kind}&from={Day(from)}&to={Day(to)}", ct);

    /// <summary>
    /// These are shared static options with web defaults (camelCase names, case-insensitive
    /// reading), plus TrimmedDecimalConverter for decimal values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new TrimmedDecimalConverter() },
    };

    /// <summary>
    /// This record has a single Message string.
    /// </summary>
    private sealed record MessageDto(string Message);
}
