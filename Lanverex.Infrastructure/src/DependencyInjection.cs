/*
 * Registers the infrastructure services in the dependency-injection container and returns the same
 * collection for chaining. Some work runs at registration time: server secrets are loaded or
 * created in the resolved data directory, the brand folder path is fixed, the report exporter's
 * static constructor is forced to run, and the TaxxaDemo credentials decide whether demo provider
 * wrappers are added. Persistence is scoped: one EfRepositories and one EfDataStore per scope each
 * back several interfaces, and the DbContext takes its ledger interceptors from the container.
 * Where an interface is registered more than once, a single resolution gets the last registration
 * and an IEnumerable resolution gets all of them in order.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Infrastructure.Backup;
using Lanverex.Infrastructure.Files;
using Lanverex.Infrastructure.Messaging;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Infrastructure.Security;
using Lanverex.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
namespace Lanverex.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// connectionString feeds both DatabaseConnection and the DbContext, and brandRoot is used only
    /// when the configured brand path is relative.
    /// </summary>
    public static IServiceCollection AddLanverexInfrastructure(this IServiceCollection services,
        string connectionString, LanverexOptions options, string brandRoot)
    {
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IModuleGate, AllModulesGate>();

        // Runs once, here, before any service is resolved; the resulting instance is registered as
        // a singleton object that every consumer shares.
        var secrets = ServerSecrets.LoadOrCreate(options.ResolveDataDirectory());
        services.AddSingleton(secrets);
        services.AddSingleton<IPasswordHasher, Argon2PasswordHasher>();
        services.AddSingleton<IFingerprintMatcher, SourceAfisMatcher>();

        // A rooted path is used as is; otherwise the default "brand/default" with brandRoot "/app"
        // becomes "/app/brand/default".
        var brandPath = Path.IsPathRooted(options.Brand.Path)
            ? options.Brand.Path
            : Path.Combine(brandRoot, options.Brand.Path);
        services.AddSingleton<IBrandProvider>(sp => new FileBrandProvider(brandPath,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FileBrandProvider>>()));

        services.AddSingleton(new DatabaseConnection(connectionString));
        services.AddScoped<PendingStockDocuments>();
        // Scoped, so each scope's DbContext gets its own pair of interceptors from the callback
        // below.
        services.AddScoped<LedgerSaveInterceptor>();
        services.AddScoped<LedgerCommitInterceptor>();

        services.AddDbContext<LanverexDbContext>((sp, b) =>
        {
            LanverexDbContext.Configure(b, connectionString);
            b.AddInterceptors(sp.GetRequiredService<LedgerSaveInterceptor>(),
                sp.GetRequiredService<LedgerCommitInterceptor>());
        });
        services.AddScoped<EfRepositories>();
        // Each of these interfaces is forwarded to the one scoped EfRepositories, so within a
        // scope they share one instance instead of creating separate ones.
        services.AddScoped<IUserRepository>(sp => sp.GetRequiredService<EfRepositories>());
        services.AddScoped<IRoleRepository>(sp => sp.GetRequiredService<EfRepositories>());
        services.AddScoped<IBusinessProfileRepository>(sp => sp.GetRequiredService<EfRepositories>());
        services.AddScoped<IAuditLog>(sp => sp.GetRequiredService<EfRepositories>());
        services.AddScoped<IUnitOfWork>(sp => sp.GetRequiredService<EfRepositories>());
        services.AddScoped<EfDataStore>();
        services.AddScoped<IDataStore>(sp => sp.GetRequiredService<EfDataStore>());
        services.AddScoped<Lanverex.Application.Integrations.IIntegrationUsageCounter, IntegrationUsageCounter>();
        // Like IDataStore, these resolve to the same scoped EfDataStore, so transactions and
        // number allocation run on the same store within a scope.
        services.AddScoped<ITransactionRunner>(sp => sp.GetRequiredService<EfDataStore>());
        services.AddScoped<INumberAllocator>(sp => sp.GetRequiredService<EfDataStore>());
        services.AddScoped<IDataResetStore, DataResetStore>();

        services.AddSingleton<ITrainingMode, TrainingDatabase>();
        services.AddSingleton<IProductSpreadsheet, ProductSpreadsheet>();
        // Its static constructor sets the PDF font resolver that every PDF writer draws with.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ReportExporter).TypeHandle);
        services.AddSingleton<IReportExporter, ReportExporter>();
        services.AddSingleton<ILabelPdfWriter, LabelPdfWriter>();
        services.AddSingleton<Lanverex.Application.Reporting.IReportPdfWriter, BandedReportPdfWriter>();
        services.AddSingleton<ICustomerSpreadsheet, CustomerSpreadsheet>();
        services.AddSingleton<IFileVault, DiskFileVault>();
        services.AddSingleton<ISecretProtector, SecretProtector>();
        services.AddSingleton<DatabaseEncryptionState>();
        services.AddSingleton<IDocumentRenderer, TicketPdfRenderer>();
        services.AddSingleton<MessageSender>();
        // MessageSender stays resolvable under its own type, while IMessageSender consumers get
        // TrainingMessageSender.
        services.AddSingleton<IMessageSender, TrainingMessageSender>();

        // Timeouts set on named clients apply only to clients created under that exact name.
        services.AddHttpClient("whatsapp", c => c.Timeout = TimeSpan.FromSeconds(30));

        Countries.CountryRegistration.AddCountryPack<Countries.Colombia.ColombiaPack>(services);
        Countries.CountryRegistration.AddCountryPack<Countries.Venezuela.VenezuelaPack>(services);

        // The simulator is registered first and Taxxa second, so a single IFiscalProvider resolves
        // to Taxxa, or to the demo wrapper when credentials exist.
        services.AddSingleton<IFiscalProvider, Fiscal.SimulatorFiscalProvider>();
        services.AddSingleton<Fiscal.TaxxaFiscalProvider>();
        // Forwarding to the concrete singleton lets the wrapper below and the IFiscalProvider list
        // share one TaxxaFiscalProvider.
        services.AddSingleton<IFiscalProvider>(sp => sp.GetRequiredService<Fiscal.TaxxaFiscalProvider>());
        // Checked once at registration; credentials set later do not add the wrapper.
        if (options.TaxxaDemo.IsConfigured)
            services.AddSingleton<IFiscalProvider>(sp => new Fiscal.TaxxaDemoFiscalProvider(
                sp.GetRequiredService<Fiscal.TaxxaFiscalProvider>(), options.TaxxaDemo));
        services.AddHttpClient("taxxa", c => c.Timeout = TimeSpan.FromSeconds(90));
        services.AddSingleton<IDigitalPrinterProvider, Fiscal.Ve.SimulatorDigitalPrinter>();
        // Both printers stay resolvable as a list; a single resolution gets HkaDigitalPrinter.
        services.AddSingleton<IDigitalPrinterProvider, Fiscal.Ve.HkaDigitalPrinter>();
        services.AddHttpClient("hka-digital", c => c.Timeout = TimeSpan.FromSeconds(30));

        // nómina
        services.AddSingleton<Application.Payroll.IPayslipRenderer, Payroll.PayslipPdfWriter>();
        // retenciones IVA
        services.AddSingleton<Application.Retail.IRetentionCertificateRenderer, RetentionCertificatePdfWriter>();
        services.AddSingleton<Application.Retail.IWithholdingVoucherRenderer, WithholdingVoucherPdfWriter>();
        services.AddSingleton<Application.Payroll.IPayrollProvider, Payroll.SimulatorPayrollProvider>();
        services.AddSingleton<Payroll.TaxxaPayrollProvider>();
        // Same pattern as the fiscal providers: simulator, then the forwarded Taxxa singleton,
        // then an optional demo wrapper.
        services.AddSingleton<Application.Payroll.IPayrollProvider>(
            sp => sp.GetRequiredService<Payroll.TaxxaPayrollProvider>());
        if (options.TaxxaDemo.IsConfigured)
            services.AddSingleton<Application.Payroll.IPayrollProvider>(sp => new Payroll.TaxxaDemoPayrollProvider(
                sp.GetRequiredService<Payroll.TaxxaPayrollProvider>(), options.TaxxaDemo));
        services.AddSingleton<IBackupLocation, FileBackupLocation>();
        services.AddScoped<IBackupService, PgDumpBackupService>();
        services.AddScoped<AuditChain>();
        services.AddHostedService<DailyBackupScheduler>();
        return services;
    }
}
