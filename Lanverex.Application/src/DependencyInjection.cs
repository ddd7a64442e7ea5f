/*
 * Registers the application layer's services in the dependency injection container through one
 * extension method. Most services are scoped, so each scope gets its own instance, while a few
 * pieces are singletons. Several interfaces are bound by factory to an already registered concrete
 * service, so the interface and the concrete type resolve to the same scoped instance. Report
 * sources and design providers come from a static catalog and from reflection over this assembly,
 * and each adds one more implementation of a shared interface. TryAdd calls supply defaults that
 * step aside for any registration of the same service made earlier.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Application.Admin;
using Lanverex.Application.Auth;
using Lanverex.Application.Fiscal;
using Lanverex.Application.Integrations;
using Lanverex.Application.Payroll;
using Lanverex.Application.Restaurant;
using Lanverex.Application.Reporting;
using Lanverex.Application.Reporting.Business;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Application.Retail;
using Lanverex.Application.Setup;
using Lanverex.Contracts;

namespace Lanverex.Application;

public static class DependencyInjection
{
    /// <summary>
    /// Where a TryAdd default is used, an earlier registration of that service wins; a registration
    /// added later with Add appends a second descriptor, and resolving a single service picks the
    /// last descriptor.
    /// </summary>
    public static IServiceCollection AddLanverexApplication(this IServiceCollection services)
    {
        // AddOptions binds no configuration section here, so unless a separate configure call
        // exists, the property defaults of SecurityOptions apply.
        services.AddOptions<SecurityOptions>();

        // As a singleton, one throttle instance is shared by every scope, so whatever it keeps
        // outlives a single request.
        services.AddSingleton<Auth.LoginAttemptThrottle>();
        services.TryAddSingleton<IHostPrivacy, Abstractions.NoHostPrivacy>();
        services.AddScoped<SetupService>();
        services.AddScoped<AuthService>();
        services.AddScoped<TerminalService>();
        // The factory forwards ITerminalGate to the TerminalService registration, so both resolve
        // to one instance per scope. AddScoped<ITerminalGate, TerminalService> would build a
        // second, separate instance; the same pattern is used for ILedgerPoster and
        // IOwnerNotifier.
        services.AddScoped<ITerminalGate>(sp => sp.GetRequiredService<TerminalService>());
        services.AddScoped<Auth.SupervisorAuthorizationService>();
        services.AddScoped<AdminService>();
        services.AddScoped<AuthorizationGuard>();
        services.AddScoped<ReferenceData>();
        services.AddScoped<SiteScope>();
        services.AddScoped<CatalogService>();
        services.AddScoped<InventoryService>();
        services.AddScoped<InventoryVoucherService>();
        services.AddScoped<IntegrationService>();
        services.AddScoped<IdempotencyService>();
        services.AddScoped<ExternalInventoryService>();
        services.AddScoped<CustomerService>();
        services.AddScoped<PrivacyService>();
        services.AddScoped<MasterDeletionService>();
        services.AddScoped<PurchaseReturnService>();
        services.AddScoped<PurchaseCorrectionService>();
        services.AddScoped<DocumentVoidService>();
        services.AddScoped<LedgerService>();
        services.AddScoped<ChartOfAccountsService>();
        services.AddScoped<YearCloseService>();
        services.AddScoped<Accounting.TreasuryService>();
        services.AddScoped<ILedgerPoster>(sp => sp.GetRequiredService<LedgerService>());
        services.AddScoped<DocumentSeriesService>();
        services.AddScoped<CashService>();
        services.AddScoped<FiscalDeviceService>();
        services.AddScoped<DigitalPrinterService>();
        services.AddScoped<FreeFormService>();
        services.AddScoped<WithholdingVoucherService>();
        services.AddScoped<DeviceRegisterService>();
        services.AddScoped<PosService>();
        services.AddScoped<ReportService>();
        services.AddScoped<AccountingExportService>();
        services.AddScoped<RetentionCertificateService>();
        services.AddScoped<DemoDataService>();
        services.AddScoped<DataResetService>();
        services.AddScoped<TrainingService>();
        services.AddScoped<OfflineSalesService>();
        services.AddScoped<OperationKeys>();
        services.AddScoped<ProductionService>();
        services.AddScoped<FraudService>();
        services.AddScoped<AntifraudService>();
        services.AddScoped<AttendanceService>();
        services.AddScoped<FingerprintService>();
        services.AddScoped<ProductReportService>();
        services.AddScoped<BusinessReportService>();
        services.AddScoped<BusinessAnalysisService>();
        services.AddScoped<CouponService>();
        services.AddScoped<SellerService>();
        services.AddScoped<ExchangeRateService>();
        services.AddScoped<CustomerHistoryService>();
        services.AddScoped<OwnerAlertService>();
        services.AddScoped<IOwnerNotifier>(sp => sp.GetRequiredService<OwnerAlertService>());
        services.AddScoped<CampaignService>();
        services.AddScoped<SettingsService>();
        services.AddScoped<PrintService>();
        services.AddScoped<StoreService>();
        services.AddScoped<DisplayAdService>();
        services.AddScoped<InventoryOpsService>();
        services.AddScoped<TraceabilityService>();
        services.AddScoped<StockPolicyService>();
        services.AddScoped<CommercialService>();
        services.AddScoped<PayablesService>();
        services.AddScoped<AdvanceService>();
        services.AddScoped<ManualDebtService>();
        services.AddScoped<OnboardingService>();
        services.AddScoped<MessagingService>();
        services.AddScoped<FiscalIssuer>();
        services.AddScoped<FiscalService>();
        services.AddScoped<PayrollService>();
        services.AddScoped<PayrollElectronicService>();
        services.AddScoped<TaxSettingsService>();
        services.AddScoped<HeldDocumentService>();
        services.AddScoped<ReportSources>();
        services.AddScoped<ReportDesignerService>();

        // Each catalog entry appends another IReportListSource, so resolving
        // IEnumerable<IReportListSource> yields one source per report. Each foreach iteration has
        // its own report variable, so each lambda keeps its own report.
        foreach (var report in ReportCatalog.All)
            services.AddScoped<IReportListSource>(sp => new BusinessReportSource(report, sp));
        services.AddScoped<SaleFiscalInfoReader>();
        services.AddScoped<DocumentFrameService>();
        services.AddScoped<DesignedDocuments>();
        services.AddScoped<ReportTemplateCatalog>();
        services.AddScoped<ProductLabelLoader>();
        services.AddScoped<LabelDocuments>();

        // Cada proveedor de diseño del ensamblado se registra una vez como sí mismo y se
        // expone como IFactoryDesignProvider; los que además son fuente de documento,
        // también como IDocumentSource.
        foreach (var type in typeof(DependencyInjection).Assembly.GetTypes()
            .Where(t => t is { IsClass: true, IsAbstract: false }
                && typeof(IFactoryDesignProvider).IsAssignableFrom(t)))
        {
            // TryAddScoped skips a type that is already registered, such as one listed explicitly
            // above, so the type never gets a second self-registration.
            services.TryAddScoped(type);
            // The factory returns the type's own scoped instance rather than building a new one,
            // so the interface and the concrete type share state within a scope.
            services.AddScoped(typeof(IFactoryDesignProvider), sp => sp.GetRequiredService(type));
            // A provider that also implements IDocumentSource is exposed under that interface too,
            // still as the same instance.
            if (typeof(IDocumentSource).IsAssignableFrom(type))
                services.AddScoped(typeof(IDocumentSource), sp => sp.GetRequiredService(type));
        }

        services.AddScoped<RestaurantService>();
        services.AddScoped<RestaurantAdminService>();
        services.AddScoped<WaiterService>();
        services.AddScoped<WaiterReportService>();
        services.AddScoped<LabelService>();
        services.AddScoped<LabelScaleService>();
        // The null gateway is only a fallback for hosts that registered no real scale gateway
        // beforehand.
        services.TryAddSingleton<ILabelScaleGateway, NullLabelScaleGateway>();

        // Origen de la petición: si no se registró antes otro, se usa el del propio equipo.
        services.TryAddScoped<IRequestOrigin, LocalRequestOrigin>();
        // This singleton registration is separate from the scoped IRequestOrigin one, so the two
        // interfaces get different LocalRequestOrigin instances with different lifetimes.
        services.TryAddSingleton<IRemoteAccessSettings, LocalRequestOrigin>();

        // Sin fabricante por defecto, salvo que se haya registrado antes otro.
        services.TryAddSingleton<ISoftwareMaker, NoSoftwareMaker>();

        // Returns the same collection so calls can be chained.
        return services;
    }
}
