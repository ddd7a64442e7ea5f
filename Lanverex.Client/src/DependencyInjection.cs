/*
 * Registers the API client layer with the dependency injection container. It adds three named
 * HttpClient configurations that differ only in timeout, one scoped LanverexApiClient that every
 * contract interface below resolves to, the scoped parts of the restaurant live connection, and
 * the singleton server discovery and connection probe. Within one scope, resolving any listed
 * interface returns the same client object, so whatever that object holds is shared by every
 * consumer in the scope. The singletons are outside that sharing and are built once for the whole
 * application.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// The class only holds the extension method. Being static is what lets C# treat
/// AddLanverexApiClient as an extension on IServiceCollection.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Call this while building the host, before the service provider is built, because a provider
    /// that is already built does not see later registrations. Calling it twice appends every
    /// registration again, and the last one wins when a single service is resolved.
    /// </summary>
    public static IServiceCollection AddLanverexApiClient(this IServiceCollection services)
    {
        // This is a named client, obtained with IHttpClientFactory.CreateClient("lanverex-api").
        // The name must match exactly: an unregistered name still returns a client, but it has the
        // default 100 second timeout instead of 30.
        services.AddHttpClient("lanverex-api", c => c.Timeout = TimeSpan.FromSeconds(30));
        // Same pattern with a 15 minute timeout. A request sent through the 30 second client
        // instead would be cancelled with a TaskCanceledException once 30 seconds pass.
        services.AddHttpClient("lanverex-api-largo", c => c.Timeout = TimeSpan.FromMinutes(15));
        // This is the one concrete registration that every interface line below forwards to.
        // Without it, resolving any of those interfaces makes GetRequiredService throw
        // InvalidOperationException.
        services.AddScoped<LanverexApiClient>();

        // Keep the factory form. Writing AddScoped<ISystemClient, LanverexApiClient>() would build
        // a separate instance for each interface. Any new interface the client implements needs
        // its own line here, or resolving it fails.
        services.AddScoped<ISystemClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        // Each lambda runs when its interface is first resolved in a scope, not here, so the order
        // of these lines relative to the concrete registration does not matter. For example, a
        // page that injects both IAuthClient and IPosClient in the same circuit receives one
        // object, so state set through one is read back through the other.
        services.AddScoped<ISetupClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IAuthClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IAdminClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICatalogClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IInventoryClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICustomerClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPosClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDeviceRegisterClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IReportsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ISettingsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ILicenseClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICloudBackupClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IBackupRestoreClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPrivacyClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IUpdateClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPosExtrasClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ILabelClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICatalogMasterClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPayablesClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IManualDebtClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IAdvanceClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPayrollClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IOnboardingClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IMessagingClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICommercialClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IInventoryAdvancedClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICatalogAdvancedClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IStoreClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IIntegrationsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IEInvoiceClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IRestaurantClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ITaxSettingsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IHeldDocumentClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IInventoryVoucherClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDisplayAdsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IReportDesignerClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDesignedDocumentsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        // IHardwareBridge does not follow the naming of the other entries, but it is resolved the
        // same way, to the scope's shared client.
        services.AddScoped<IHardwareBridge>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ILabelScaleClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDeletionClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPurchaseReturnClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPurchaseCorrectionClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IVoidClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ILedgerClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDocumentSeriesClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IProductReportsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IBusinessReportsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IRetentionCertificatesClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IPromotionsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ISellersClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICurrenciesClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IFiscalDeviceClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDigitalPrinterClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IFreeFormClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IWithholdingClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IWaitersClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ITreasuryClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICashConceptsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IMonitoringClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ITerminalsClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IAccountingClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDemoDataClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IDataResetClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ITrainingClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICompanyClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ILiveDashboardClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IOfflineClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IOfflineHeldClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IRemoteDashboardClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IRemoteAccessClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IProductionClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IFraudClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IAntifraudClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<IAttendanceClient>(sp => sp.GetRequiredService<LanverexApiClient>());
        services.AddScoped<ICampaignClient>(sp => sp.GetRequiredService<LanverexApiClient>());

        // Cliente SignalR del modo Restaurante (hub de la Lanverex anfitriona).
        // Scoped = una conexión por circuito (sesión del navegador), no por HTTP request:
        // así cada restaurante (cada navegador Blazor) tiene su propia conexión/grupo.
        services.AddScoped<IRestaurantLive, RestaurantLiveClient>();
        // El cliente de punto de venta cuelga su conexión SignalR de la caja elegida.
        services.AddScoped<RestaurantLiveConnection>();
        // Cada petición del circuito viaja con la cabecera de la caja anfitriona: el mismo cliente sirve
        // a la caja local y a la remota, sin que ninguna página tenga que enterarse.
        services.AddScoped<IApiRequestDecorator, RestaurantLiveHeader>();

        // Búsqueda de servidores (hub de este equipo o cajas en la LAN) y ConnectionProbe.
        services.AddSingleton<IServerDiscovery, LanServerDiscovery>();
        // With a 6 second timeout, a request to an unreachable address gives up well before the 30
        // seconds of the main client. Named options are read when a client is created, so this
        // line's position among the singleton registrations does not matter. A singleton may
        // depend on IHttpClientFactory, which AddHttpClient registers as a singleton, and create
        // this named client per use.
        services.AddHttpClient("lanverex-probe", c => c.Timeout = TimeSpan.FromSeconds(6));
        // Discovery and the probe are singletons shared by all circuits. They must not take scoped
        // services such as LanverexApiClient or the register header decorator. Scope validation
        // would reject that, and without validation one circuit's instance would be captured for
        // everyone.
        services.AddSingleton<IConnectionProbe, ConnectionProbe>();

        // Returns the same collection it received, so further registrations can be chained in the
        // host setup.
        return services;
    }
}
