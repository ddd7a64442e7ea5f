using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Integrations;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;
using Lanverex.Infrastructure.Persistence.Migrations;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Núcleo del contexto: cómo se arranca, los conjuntos que nombran sus llamadores y el modelo que arman las piezas
/// Configure*, en el esquema lanverex con nombres snake_case.
/// </summary>
public sealed partial class LanverexDbContext : DbContext
{
    public const string Schema = "lanverex";

    public LanverexDbContext(DbContextOptions<LanverexDbContext> options, ISecretProtector? protector) : base(options)
        => Protector = protector;

    /// <summary>La clave de la instalación con que se cifran las columnas marcadas; null al diseñar migraciones.</summary>
    public ISecretProtector? Protector { get; }

    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<AuditEntry> AuditEntries => Set<AuditEntry>();
    public DbSet<BusinessProfile> BusinessProfiles => Set<BusinessProfile>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<Layaway> Layaways => Set<Layaway>();
    public DbSet<RegisteredTerminal> Terminals => Set<RegisteredTerminal>();

    /// <summary>PostgreSQL, el historial de migraciones en lanverex.historial_migraciones y la caché del modelo por protector.</summary>
    public static void Configure(DbContextOptionsBuilder builder, string connectionString) => builder
        .UseNpgsql(connectionString, o => o
            .MigrationsHistoryTable("historial_migraciones", Schema)
            .EnableRetryOnFailure())
        .UseSnakeCaseNamingConvention()
        .ReplaceService<IHistoryRepository, LanverexHistoryRepository>()
        .ReplaceService<IModelCacheKeyFactory, ProtectorModelCacheKeyFactory>()
        .ReplaceService<IMigrationsAssembly, LanverexMigrationsAssembly>()
        // The snapshot holds no model (see Migrations/LanverexMigrationsAssembly.cs), so EF would always see changes.
        .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

    /// <summary>A text longer than its column is refused with a readable message before it reaches the database.</summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        GuardTextLengths();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        GuardTextLengths();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        => configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();

    /// <summary>Todas las piezas Configure*, luego toda entidad del dominio que ellas no nombran.</summary>
    private void ConfigureModel(ModelBuilder b)
    {
        b.HasDefaultSchema(Schema);
        // Sin tildes ni mayúsculas; la usa la clave de búsqueda (EfDataStore.SearchKeyAsync).
        b.HasCollation(Schema, "es_ci_ai", "es-u-ks-level1", "icu", deterministic: false);
        // Guardados como JSON en una columna de su documento.
        b.Ignore<TreasuryLine>();
        b.Ignore<PurchaseCharge>();
        b.Ignore<PurchaseRetention>();
        b.Ignore<PurchasePayment>();
        // Datos tributarios del tercero: columnas de su propia tabla.
        b.Owned<TaxProfile>();

        ConfigureCurrencies(b);
        ConfigureFiscalDevice(b);
        ConfigureIntegrations(b);
        ConfigureReports(b);
        ConfigureRetailComplete(b);
        ConfigureScales(b);
        ConfigureSearch(b);
        ConfigureSecurity(b);
        ConfigureSellers(b);
        ConfigureTreasury(b);
        ConfigureWaiters(b);
        ConfigureStock(b);
        ConfigureNamedInSql(b);
        ConfigureAggregates(b);
        ConfigurePersonalData(b);

        foreach (var type in typeof(Entity).Assembly.GetTypes()
                     .Where(t => t is { IsClass: true, IsAbstract: false } && t.IsSubclassOf(typeof(Entity))))
        {
            if (b.Model.GetEntityTypes().All(t => t.ClrType != type)) b.Entity(type);
        }

        // The application reads an aggregate through IDataStore without Include: its parts come with it, and a user
        // with the role whose permissions make the actor, a product with its tax.
        foreach (var navigation in b.Model.GetEntityTypes().SelectMany(t => t.GetDeclaredNavigations()).Where(n => n.IsCollection))
        {
            navigation.SetIsEagerLoaded(true);
        }

        b.Entity<User>().Navigation(x => x.Role).AutoInclude();
        b.Entity<Product>().Navigation(x => x.TaxRate).AutoInclude();

        // Ids are never generated: a new child found in a tracked parent's collection is an insert.
        foreach (var type in b.Model.GetEntityTypes().Where(t => t.ClrType.IsSubclassOf(typeof(Entity)) && !t.IsOwned()))
        {
            b.Entity(type.ClrType).Property(nameof(Entity.Id)).ValueGeneratedNever();
        }

        EncryptedColumns.Apply(b, Protector);
    }

    /// <summary>Tablas y columnas que el SQL escrito a mano nombra (numeración, bitácora sellada, uso de integraciones,
    /// columnas calculadas de búsqueda, filtros de índices y los índices que DatabaseErrors conoce).</summary>
    private static void ConfigureNamedInSql(ModelBuilder b)
    {
        Named<Branch>(b, "empresa_sucursal", ("SalePrefix", "venta_prefijo"), ("SaleNextNumber", "venta_siguiente_numero"),
            ("ReturnPrefix", "devolucion_prefijo"), ("ReturnNextNumber", "devolucion_siguiente_numero"));
        Named<DocumentSeries>(b, "facturacion_serie", ("Kind", "tipo"), ("NextNumber", "siguiente_numero"));
        Named<User>(b, "seguridad_usuario");
        Named<Role>(b, "seguridad_rol");
        Named<AuditEntry>(b, "seguridad_bitacora", ("OccurredUtc", "ocurrido_utc"), ("Action", "accion"), ("UserId", "usuario_id"),
            ("AuthorizedById", "autorizado_por_id"), ("Details", "detalles"), ("AuthorizedPermission", "permiso_autorizado"),
            ("RegisterId", "caja_id"), ("CashSessionId", "turno_id"), ("BranchId", "sucursal_id"), ("SellerId", "vendedor_id"),
            ("SellerName", "vendedor_nombre"), ("Amount", "valor"), ("Reference", "referencia"), ("Reason", "motivo"),
            ("Offline", "sin_conexion"), ("AfterPreBill", "despues_de_precuenta"));
        Named<AuditEntryItem>(b, "seguridad_bitacora_producto", ("EntryId", "bitacora_id"), ("Code", "codigo"), ("Name", "nombre"),
            ("Quantity", "cantidad"), ("UnitPrice", "precio_unitario"));
        Named<Integration>(b, "integracion");
        Named<IdempotencyRecord>(b, "integracion_respuesta_guardada");
        Named<IntegrationUsage>(b, "integracion_uso_diario", ("IntegrationId", "integracion_id"), ("Day", "dia"),
            ("Reads", "lecturas"), ("Writes", "escrituras"));
        Named<Product>(b, "inventario_producto", ("Code", "codigo"), ("Name", "nombre"));
        Named<Customer>(b, "cliente", ("Name", "nombre"), ("DocumentNumber", "numero_documento"), ("Email", "correo"));
        Named<PurchaseEntry>(b, "compra", ("Number", "numero"), ("SupplierId", "proveedor_id"), ("SupplierName", "proveedor_nombre"),
            ("SupplierTaxId", "proveedor_nit"), ("InvoiceReference", "factura_referencia"));
        Named<PhysicalCount>(b, "inventario_conteo", ("WarehouseId", "bodega_id"), ("Status", "estado"));
        Named<CashSession>(b, "caja_turno", ("RegisterId", "caja_id"), ("Status", "estado"));
        Named<PayrollRun>(b, "nomina_liquidacion", ("Kind", "tipo"), ("Year", "anio"), ("Month", "mes"), ("Half", "quincena"),
            ("Status", "estado"));
        Named<PayrollPayment>(b, "nomina_pago", ("LineId", "linea_id"), ("VoidedUtc", "anulado_utc"));

        // The unique indexes whose violation DatabaseErrors explains: one open session per register, one approved
        // payroll per period, one live payment per payroll line, a supplier's invoice in one purchase.
        b.Entity<CashSession>().HasIndex(x => new { x.RegisterId, x.Status }).IsUnique().HasFilter("estado = 1");
        b.Entity<PayrollRun>().HasIndex(x => new { x.Kind, x.Year, x.Month, x.Half }).IsUnique().HasFilter("estado = 1");
        b.Entity<PayrollPayment>().HasIndex(x => x.LineId).IsUnique().HasFilter("anulado_utc IS NULL");
        b.Entity<PurchaseEntry>().HasIndex(x => new { x.SupplierId, x.InvoiceReference }).IsUnique();
    }

    /// <summary>Las partes de cada documento que no son entidades: su llave es la del documento y su número de línea.</summary>
    private static void ConfigureAggregates(ModelBuilder b)
    {
        b.Entity<JournalEntry>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.EntryId);
        b.Entity<JournalLine>().HasKey(x => new { x.EntryId, x.LineNo });
        b.Entity<InventoryAdjustment>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.AdjustmentId);
        b.Entity<InventoryAdjustmentLine>().HasKey(x => new { x.AdjustmentId, x.LineNo });
        b.Entity<InventoryVoucher>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.VoucherId);
        b.Entity<InventoryVoucherLine>().HasKey(x => new { x.VoucherId, x.LineNo });
        b.Entity<ProductionBatch>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.BatchId);
        b.Entity<ProductionLine>().HasKey(x => new { x.BatchId, x.LineNo });
        b.Entity<PurchaseEntryLine>().HasKey(x => new { x.PurchaseEntryId, x.LineNo });
        b.Entity<PurchaseReturnLine>().HasKey(x => new { x.PurchaseReturnId, x.LineNo });
        b.Entity<SaleLine>().HasKey(x => new { x.SaleId, x.LineNo });
        b.Entity<SalePayment>().HasKey(x => new { x.SaleId, x.LineNo });
        b.Entity<CashSessionCount>().HasKey(x => new { x.CashSessionId, x.Method, x.Currency });
        b.Entity<CashSessionDenomination>().HasKey(x => new { x.CashSessionId, x.Currency, x.Value });
        b.Entity<ProductBarcode>().HasKey(x => new { x.ProductId, x.Code });
        b.Entity<RolePermission>().HasKey(x => new { x.RoleId, x.Permission });
        // Children that are entities, linked by the key property their constructor sets.
        b.Entity<AuditEntry>().HasMany(x => x.Items).WithOne().HasForeignKey(x => x.EntryId);
        b.Entity<PayrollRun>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.RunId);
        b.Entity<PayrollRunLine>().HasMany(x => x.Concepts).WithOne().HasForeignKey(x => x.LineId);
        b.Entity<DiningOrder>(e =>
        {
            e.HasMany(x => x.Items).WithOne().HasForeignKey(x => x.OrderId);
            e.Ignore(x => x.Billable);
        });
        b.Entity<ModifierGroup>().HasMany(x => x.Options).WithOne().HasForeignKey(x => x.GroupId);
        b.Entity<SaleDraft>().HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.DraftId);
        // Records whose key is what they record: one void per movement, one use per authorization, one run per key.
        b.Entity<CashMovementVoid>().HasKey(x => x.CashMovementId);
        b.Entity<ConsumedAuthorization>().HasKey(x => x.AuthorizationId);
        b.Entity<OperationRecord>().HasKey(x => x.Key);
    }

    private static void Named<T>(ModelBuilder b, string table, params (string Property, string Column)[] columns) where T : class
    {
        var e = b.Entity<T>().ToTable(table);
        foreach (var (property, column) in columns) e.Property(property).HasColumnName(column);
    }

    /// <summary>Los datos personales que EncryptedColumns cifra (ver su Describe).</summary>
    private static void ConfigurePersonalData(ModelBuilder b)
    {
        b.Entity<Employee>(e =>
        {
            e.Property<string?>(nameof(Employee.AccountNumber)).IsEncrypted();
            e.Property<string?>(nameof(Employee.Email)).IsEncrypted();
            e.Property<string?>(nameof(Employee.Phone)).IsEncrypted();
            e.Property<string?>(nameof(Employee.Address)).IsEncrypted();
        });
        b.Entity<Customer>(e =>
        {
            e.Property<string?>(nameof(Customer.Phone)).IsEncrypted();
            e.Property<string?>(nameof(Customer.Address)).IsEncrypted();
        });
        b.Entity<UserFingerprint>(e => e.Property<string?>(nameof(UserFingerprint.Templates)).IsEncrypted());
        b.Entity<DataRequest>(e => e.Property<string?>(nameof(DataRequest.Contact)).IsEncrypted());
    }

    /// <summary>Llave de la aplicación y, si se borra lógicamente, las columnas del borrado.</summary>
    private static void ConfigureTracked<T>(EntityTypeBuilder<T> e) where T : Entity
    {
        ConfigureEntityKey(e);
        if (!typeof(IDeletable).IsAssignableFrom(typeof(T))) return;
        e.Property(nameof(IDeletable.DeletedUtc)).HasColumnName("eliminado_utc");
        e.Property(nameof(IDeletable.DeletedById)).HasColumnName("eliminado_por_id");
    }

    private static void ConfigureTenantEntity<T>(EntityTypeBuilder<T> e) where T : Entity => ConfigureTracked(e);
}
