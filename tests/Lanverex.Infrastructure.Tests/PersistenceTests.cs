/*
 * Runs the persistence layer against a real PostgreSQL: each test calls StartedAsync, which
 * creates an empty database, registers the context with its ledger interceptors and the
 * repositories behind their interfaces, and migrates it. The tests cover a sale saved in a
 * transaction that posts its journal entry and reads back unchanged after a second migration,
 * number allocation under concurrency, the audit chain spotting a row changed past its guard, an
 * encrypted column, length checks raised as domain errors, and a reset of one data group.
 */
using System.Security.Cryptography;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Accounting;
using Lanverex.Application.Retail;
using Lanverex.Application.Setup;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;
using Lanverex.Infrastructure.Files;
using Lanverex.Infrastructure.Persistence;
using Lanverex.Infrastructure.Security;
using Lanverex.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Lanverex.Infrastructure.Tests;

/// <summary>Against the PostgreSQL that .ci/run starts (LANVEREX_TEST_PG); each test on a new empty database, migrated as the server does at start.</summary>
public sealed class PersistenceTests
{
    [Fact]
    public async Task Start_migrates_and_seeds_then_a_sale_posts_its_entry_reads_back_with_its_lines_and_a_second_start_applies_nothing()
    {
        using var sp = await StartedAsync();
        Guid saleId;
        using (var scope = sp.CreateScope())
        {
            var data = scope.ServiceProvider.GetRequiredService<IDataStore>();
            // Roles already existing in a new database show the start seeded reference data.
            Assert.True(await data.AnyAsync(data.Query<Role>()));
            var product = new Product("P1", "Café", null, "UND", SaleMode.Unit, Guid.NewGuid(), 1000m, 600m, trackStock: false);
            var tax = new TaxRate("IVA19", "IVA 19%", TaxKind.Iva, 19m);
            // The number allocation and the save run inside the same transaction from
            // ITransactionRunner.
            saleId = await scope.ServiceProvider.GetRequiredService<ITransactionRunner>().RunAsync(async () =>
            {
                var number = await scope.ServiceProvider.GetRequiredService<INumberAllocator>().NextAsync(SeriesKind.Sale);
                var sale = new Sale(SaleKind.Sale, number, DateTime.UtcNow, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
                    "cajero", Guid.NewGuid(), "Consumidor final", "222222222222");
                sale.AddLine(product, tax, 2m, 1000m, SaleCalculator.Split(2000m, 0m, 0m, 2000m, 19m, 0m));
                // The second line repeats the product with a note, so reading back must keep two
                // lines and tell them apart by LineNo.
                sale.AddLine(product, tax, 1m, 1000m, SaleCalculator.Split(1000m, 0m, 0m, 1000m, 19m, 0m), note: "sin azúcar");
                data.Add(sale);
                await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
                return sale.Id;
            });
        }

        // A second start on the same database; the empty pending list below shows it had nothing
        // left to apply.
        await DatabaseMigrator.MigrateAsync(sp);

        using (var scope = sp.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LanverexDbContext>();
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            var data = scope.ServiceProvider.GetRequiredService<IDataStore>();
            var sale = await data.FirstOrDefaultAsync(data.ReadOnly<Sale>().Where(s => s.Id == saleId));
            // Ordered by LineNo because the loaded collection has no guaranteed order.
            Assert.Equal([2m, 1m], sale!.Lines.OrderBy(l => l.LineNo).Select(l => l.Quantity));
            Assert.Equal("sin azúcar", sale.Lines.Single(l => l.LineNo == 2).Note);
            // The save interceptor posted the sale's journal entry in the same save.
            Assert.True(await data.AnyAsync(data.Query<JournalEntry>().Where(e => e.SourceId == saleId)));
        }
    }

    [Fact]
    public async Task Two_concurrent_allocations_take_consecutive_numbers()
    {
        using var sp = await StartedAsync();

        // Each call has its own scope and transaction and holds it open 300 ms after allocating,
        // so the two transactions overlap while both have taken a number.
        async Task<string> TakeAsync()
        {
            using var scope = sp.CreateScope();
            var numbers = scope.ServiceProvider.GetRequiredService<INumberAllocator>();
            return await scope.ServiceProvider.GetRequiredService<ITransactionRunner>().RunAsync(async () =>
            {
                var number = await numbers.NextAsync(SeriesKind.Sale);
                await Task.Delay(300);
                return number;
            });
        }

        var taken = await Task.WhenAll(TakeAsync(), TakeAsync());
        // Keeps only the ASCII digits of each number, so a prefix is ignored: V-12 becomes 12; the
        // two values must then differ by exactly one.
        var values = taken.Select(n => long.Parse(new string(n.Where(char.IsAsciiDigit).ToArray()))).Order().ToList();
        Assert.Equal(values[0] + 1, values[1]);
    }

    [Fact]
    public async Task The_audit_chain_finds_a_row_altered_behind_its_guard()
    {
        using var sp = await StartedAsync();
        using var scope = sp.CreateScope();
        var audit = scope.ServiceProvider.GetRequiredService<IAuditLog>();
        // The seconds offset gives the three entries distinct, increasing times.
        var entries = Enumerable.Range(1, 3)
            .Select(i => new AuditEntry(DateTime.UtcNow.AddSeconds(i), "sale.voided", Guid.NewGuid(), null, "CAJA-1", $"venta {i}"))
            .ToList();
        entries.ForEach(audit.Add);
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        var chain = new AuditChain(scope.ServiceProvider.GetRequiredService<LanverexDbContext>());
        await chain.SealAsync();
        // After sealing, a verify reports no break.
        var sealedCheck = await chain.VerifyAsync();
        Assert.Null(sealedCheck.BrokenAt);

        var db = scope.ServiceProvider.GetRequiredService<LanverexDbContext>();
        // A plain UPDATE of an audit row must fail inside the database.
        await Assert.ThrowsAnyAsync<PostgresException>(() =>
            db.Database.ExecuteSqlInterpolatedAsync($"UPDATE lanverex.seguridad_bitacora SET detalles = 'venta 9' WHERE id = {entries[1].Id}"));
        // The replica session role skips ordinary triggers, so the same update goes through;
        // origin restores normal behaviour in the same command.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SET session_replication_role = replica; UPDATE lanverex.seguridad_bitacora SET detalles = 'venta 9' WHERE id = {entries[1].Id}; SET session_replication_role = origin");

        // The break is expected at one less than the count the intact verify checked.
        Assert.Equal(sealedCheck.Checked - 1, (await chain.VerifyAsync()).BrokenAt);
    }

    [Fact]
    public async Task An_encrypted_column_is_unreadable_in_plain_sql_and_reads_back_through_the_context()
    {
        using var sp = await StartedAsync();
        var customer = new Customer(DocumentType.CedulaCiudadania, "1020304050", "Ana Pérez", null, "3001234567", "Calle 1 # 2-3");
        using (var scope = sp.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IDataStore>().Add(customer);
            await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        }

        using (var scope = sp.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LanverexDbContext>();
            // Raw SQL bypasses the context's value conversion, so the phone comes back as stored;
            // a scalar SqlQuery reads the column named Value.
            var stored = await db.Database.SqlQuery<string>($"SELECT phone AS \"Value\" FROM lanverex.cliente WHERE id = {customer.Id}").SingleAsync();
            Assert.DoesNotContain("3001234567", stored);
            var read = await db.Set<Customer>().AsNoTracking().SingleAsync(c => c.Id == customer.Id);
            // Through the context, both phone and address read back as they were given.
            Assert.Equal((customer.Phone, customer.Address), (read.Phone, read.Address));
        }
    }

    [Fact]
    public async Task A_text_longer_than_its_column_is_refused_by_name_before_the_database()
    {
        using var sp = await StartedAsync();
        using var scope = sp.CreateScope();
        // A 100-character name against a limit of 80.
        scope.ServiceProvider.GetRequiredService<IDataStore>().Add(new Branch("NORTE", new string('N', 100), isDefault: false));

        // The save throws a DomainException with a code and a message naming the field, not a
        // PostgresException.
        var refused = await Assert.ThrowsAsync<DomainException>(() => scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync());

        Assert.Equal(("field.too_long", "El nombre admite máximo 80 caracteres."), (refused.Code, refused.Message));
    }

    [Fact]
    public async Task A_data_reset_removes_the_chosen_group_and_keeps_the_others()
    {
        using var sp = await StartedAsync();
        using var scope = sp.CreateScope();
        var data = scope.ServiceProvider.GetRequiredService<IDataStore>();
        // One sale and one customer, so both groups have a row before the reset.
        data.Add(new Sale(SaleKind.Sale, "V-1", DateTime.UtcNow, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "cajero",
            Guid.NewGuid(), "Ana Pérez", "1020304050"));
        data.Add(new Customer(DocumentType.CedulaCiudadania, "1020304050", "Ana Pérez", null, null, null));
        await scope.ServiceProvider.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        var store = new DataResetStore(scope.ServiceProvider.GetRequiredService<LanverexDbContext>());

        // Only Sales is chosen; the result is keyed by the group's display label.
        var removed = await store.ResetAsync(new HashSet<DataResetGroup> { DataResetGroup.Sales }, Guid.NewGuid(), DateTime.UtcNow);

        Assert.Equal(1, removed["Ventas y devoluciones"]);
        var left = await store.CountAsync();
        // After the reset, no sales are left and the customer is still there.
        Assert.Equal((0L, 1L), (left[DataResetGroup.Sales], left[DataResetGroup.Customers]));
    }

    /// <summary>A new empty database and the services the server's start resolves, migrated by DatabaseMigrator.</summary>
    private static async Task<ServiceProvider> StartedAsync()
    {
        var admin = Environment.GetEnvironmentVariable("LANVEREX_TEST_PG")
                    ?? "Host=127.0.0.1;Port=55432;Username=postgres;Database=postgres";
        var name = "lanverex_test_" + Guid.NewGuid().ToString("N");
        await using (var connection = new NpgsqlConnection(admin))
        {
            await connection.OpenAsync();
            await using var create = new NpgsqlCommand($"CREATE DATABASE {name}", connection);
            await create.ExecuteNonQueryAsync();
        }

        var cs = new NpgsqlConnectionStringBuilder(admin) { Database = name }.ConnectionString;
        var services = new ServiceCollection().AddLogging();
        // A new random key set for each start, shared by everything this provider resolves.
        services.AddSingleton<ISecretProtector>(new SecretProtector(new ServerSecrets
        {
            JwtSigningKey = RandomNumberGenerator.GetBytes(32), PinLookupKey = RandomNumberGenerator.GetBytes(32),
        }));
        services.AddScoped<PendingStockDocuments>();
        services.AddScoped<LedgerSaveInterceptor>();
        services.AddScoped<LedgerCommitInterceptor>();
        // The interceptors come from s, the scope that builds the context, so each context gets
        // its scope's interceptor instances.
        services.AddDbContext<LanverexDbContext>((s, b) =>
        {
            LanverexDbContext.Configure(b, cs);
            b.AddInterceptors(s.GetRequiredService<LedgerSaveInterceptor>(), s.GetRequiredService<LedgerCommitInterceptor>());
        });
        services.AddScoped<LedgerService>();
        services.AddScoped<ILedgerPoster>(s => s.GetRequiredService<LedgerService>());
        // One EfRepositories per scope backs all five interfaces, so IUnitOfWork saves what
        // IAuditLog or the other repositories added in that scope.
        services.AddScoped<EfRepositories>();
        services.AddScoped<IUserRepository>(s => s.GetRequiredService<EfRepositories>());
        services.AddScoped<IRoleRepository>(s => s.GetRequiredService<EfRepositories>());
        services.AddScoped<IBusinessProfileRepository>(s => s.GetRequiredService<EfRepositories>());
        services.AddScoped<IAuditLog>(s => s.GetRequiredService<EfRepositories>());
        services.AddScoped<IUnitOfWork>(s => s.GetRequiredService<EfRepositories>());
        // The data store, transaction runner and number allocator are the same EfDataStore object
        // within a scope.
        services.AddScoped<EfDataStore>();
        services.AddScoped<IDataStore>(s => s.GetRequiredService<EfDataStore>());
        services.AddScoped<ITransactionRunner>(s => s.GetRequiredService<EfDataStore>());
        services.AddScoped<INumberAllocator>(s => s.GetRequiredService<EfDataStore>());
        services.AddSingleton<IClock>(new SystemClock(TimeProvider.System));
        // An empty country registry: the start must run with no country data.
        services.AddSingleton(new CountryRegistry([]));
        services.AddSingleton<IPasswordHasher, NotAtStart>();
        services.AddSingleton<IFileVault, NotAtStart>();
        services.AddScoped<SetupService>();
        services.AddScoped<ReferenceData>();
        var provider = services.BuildServiceProvider();
        // The same migrate the server runs at start; the first test calls it a second time to show
        // it does nothing new.
        await DatabaseMigrator.MigrateAsync(provider);
        return provider;
    }

    /// <summary>SetupService and ReferenceData take these, but the start neither hashes a password nor reads a file.</summary>
    private sealed class NotAtStart : IPasswordHasher, IFileVault
    {
        /// <summary>
        /// Every member throws, so a start that hashed a password or touched a file would fail the
        /// test.
        /// </summary>
        public string Hash(string secret) => throw new NotSupportedException();
        public bool Verify(string secret, string hash) => throw new NotSupportedException();
        public string ComputeLookup(string pin) => throw new NotSupportedException();
        public Task<string> SaveAsync(string folder, string extension, Stream content, CancellationToken ct = default) => throw new NotSupportedException();
        public string Resolve(string folder, string name) => throw new NotSupportedException();
        public void Delete(string folder, string name) => throw new NotSupportedException();
    }
}
