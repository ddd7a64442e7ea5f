/*
 * Builds the server's HTTP pipeline by adding middleware in a fixed order and then registering the
 * route families in prefix groups. The admin and ERP groups require the Admin policy. Client
 * routes are split into an authorized group and an anonymous group that share one prefix and one
 * rate-limit policy. Terminal and licensing routes are mapped with their own per-group or nested
 * rules.
 */
using Microsoft.AspNetCore.Builder;

namespace Lanverex.Server.Startup.Pipeline;

public static class EndpointMapping
{
    public static WebApplication Build(WebApplication app)
    {
        app.PublishRuntimeUrlsOnAvaloniaThread();
        app.UseHttpsAndStaticFiles();
        app.MapSelfUpdateDownloadEndpoint(app.Services.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>());
        app.MapBackupEndpoints();
        // Picks the CORS policy by environment: "Development" when the host environment is
        // Development, and "Production" otherwise.
        app.UseCors(app.Environment.IsDevelopment() ? "Development" : "Production");
        app.EnforceAllowedHost();
        app.EnforceClientApiPathOwnership();
        app.UseResponseCompression();
        app.UseClientSessionCookie();
        // The "client-api" policy required below only takes effect because the rate-limiting
        // middleware is added here.
        app.UseRateLimiter();

        // Both groups use the /api/client prefix. This one requires the "AdminOrStore" policy and
        // the next one applies only rate limiting, so the group a client route is mapped on
        // decides whether it is authorized.
        var clientApiAuth = app.MapGroup("/api/client").RequireAuthorization("AdminOrStore").RequireRateLimiting("client-api");
        var clientApiAnonymous = app.MapGroup("/api/client").RequireRateLimiting("client-api");
        MapConfiguredEndpoints(app, clientApiAuth, clientApiAnonymous);

        return app;
    }

    private static void MapConfiguredEndpoints(WebApplication app, RouteGroupBuilder clientApiAuth, RouteGroupBuilder clientApiAnonymous)
    {
        app.MapApplicationHealthchecks().MapUnreportedSalesHealthcheck().MapClientLicenseEndpoints().MapClientAppReleaseEndpoint().MapClientPreviewDiagnosticsEndpoints();
        app.MapAuthController();
        MapAdminApi(app);
        MapClientApi(clientApiAuth, clientApiAnonymous, app);
        MapTerminalApi(app);
        MapErpApi(app);
        MapLicensingControlPlane(app);
    }

    private static void MapAdminApi(WebApplication app)
    {
        // Every route mapped on adminApi, across all five chained lines below, inherits the Admin
        // policy.
        var adminApi = app.MapGroup("/api/admin").RequireAuthorization(Auth.AdminAuthorizationPolicies.Admin);
        adminApi.MapAdminCategoryEndpoints().MapAdminMaintenanceEndpoints().MapAdminEconomicActivityEndpoints().MapAdminPaymentAccountEndpoints().MapAdminLicenseEndpoints();
        adminApi.MapAdminAlertEndpoints().MapAdminAutomationEndpoints().MapAdminProviderConfigEndpoints().MapAdminProductEndpoints();
        adminApi.MapAdminPriceListEndpoints().MapAdminPayrollEndpoints().MapAdminPlanctonCatalogEndpoints();
        adminApi.MapAdminCommissionEndpoints().MapAdminIncomeAdjustmentEndpoints();
        adminApi.MapAdminStoreEndpoints().MapAdminWarehouseEndpoints().MapAdminCustomerEndpoints().MapAdminUserEndpoints().MapAdminProfileEndpoints().MapAdminAppReleaseEndpoints();
    }

    private static void MapClientApi(RouteGroupBuilder clientApiAuth, RouteGroupBuilder clientApiAnonymous, WebApplication app)
    {
        // These three client routes carry the rate limit but no group-level authorization.
        clientApiAnonymous.MapClientOperatorSessionSummary().MapClientProductSyncUpdated().MapClientOperatorSessionLogout();
        clientApiAuth.MapClientProductSync().MapClientSalesCommand().MapClientFiscalUnitConfigCommand().MapClientInvoiceListQuery();
        clientApiAuth.MapClientCustomerLookupQuery().MapClientInvoiceDetailQuery().MapClientInventoryCommands().MapClientReportEndpoints().MapClientPriceSlotEndpoints();
        clientApiAuth.MapClientAuthProfileQuery();
        clientApiAuth.MapClientCashDrawerEndpoints();
    }

    private static void MapTerminalApi(WebApplication app)
    {
        // Print endpoints are mapped on the app itself, outside the /api/terminal prefix.
        app.MapTerminalPrintEndpoints();

        var terminalApi = app.MapGroup("/api/terminal");
        terminalApi.MapTerminalPriceLookup();
        terminalApi.MapTerminalStockLookup();
        terminalApi.MapTerminalHeartbeat();
        // The empty-prefix nested group keeps the /api/terminal path but adds the Admin policy
        // only to diagnostics. The price, stock and heartbeat routes above get no group-level
        // authorization.
        terminalApi.MapGroup("").RequireAuthorization(Auth.AdminAuthorizationPolicies.Admin).MapTerminalDiagnostics();
    }

    private static void MapErpApi(WebApplication app)
    {
        // All ERP routes inherit the Admin policy. The payroll mapping also receives the
        // CanManagePayroll policy name as an argument.
        var erpApi = app.MapGroup("/api/erp").RequireAuthorization(Auth.AdminAuthorizationPolicies.Admin);
        erpApi.MapCatalogEndpoints().MapMaintenanceEndpoints().MapCampaignEndpoints().MapCustomerEndpoints().MapEconomicActivityEndpoints().MapSupplierEndpoints();
        erpApi.MapPayrollEndpoints(canManagePayroll: Auth.AdminAuthorizationPolicies.CanManagePayroll);
        erpApi.MapPaymentAccountEndpoints();
        erpApi.MapPlanctonCatalogEndpoints();
        erpApi.MapCommissionEndpoints();
        erpApi.MapFormularyEndpoints();
        erpApi.MapExpenseEndpoints();
        erpApi.MapAccountingCatalogEndpoints();
        erpApi.MapIncomeAdjustmentEndpoints();
        erpApi.MapFixedAssetEndpoints();
        erpApi.MapCashSessionEndpoints();
        erpApi.MapBankStatementEndpoints();
        erpApi.MapTaxAuthorityEndpoints();
        erpApi.MapAgedReceivablesEndpoints();
    }

    private static void MapLicensingControlPlane(WebApplication app)
    {
        // Licensing control-plane routes are mapped on the app with no group-level authorization
        // or rate limiting applied in this method.
        app.MapProvisionEndpoint();
        app.MapHosterToolCapabilities();
        app.MapInternalServiceQueries();
        app.MapTenantStatusUpdate();
        app.MapPrimaryStoreSeed();
        app.MapTenantRetirement();
    }
}
