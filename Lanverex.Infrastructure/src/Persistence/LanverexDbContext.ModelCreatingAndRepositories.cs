/*
 * Sets up the PostgreSQL model and data access for the context. OnModelCreating runs
 * ConfigureModel first, then gives each index that has no explicit name a database name built from
 * its table and store column names. ConfigureTreasuryDocument maps treasury documents to named
 * columns and keeps their lines in one jsonb column. LanverexHistoryRepository renames the
 * migrations history key and columns. EfRepositories implements several repository interfaces and
 * the unit of work over one shared context, so entities added through any of them are written by a
 * single SaveChangesAsync call.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations.Internal;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Users;

namespace Lanverex.Infrastructure.Persistence;

public sealed partial class LanverexDbContext : DbContext
{
    protected override void OnModelCreating(ModelBuilder b)
    {
        // ConfigureModel must run first, so that every entity type and index exists before the
        // naming loop walks over them.
        ConfigureModel(b);

        // Index names built from the stored column names.
        foreach (var entityType in b.Model.GetEntityTypes())
        {
            // The null-forgiving Value requires each entity type to map to a table; a type without
            // a table mapping throws here.
            var store = StoreObjectIdentifier.Create(entityType, StoreObjectType.Table)!.Value;

            string ColumnList(IEnumerable<IMutableProperty> properties) =>
                string.Join("_", properties.Select(p => p.GetColumnName(store)));

            foreach (var ix in entityType.GetIndexes())
            {
                // Indexes that already have a name keep it. For example, the unnamed index on
                // OccurredUtc becomes ix_tesoreria_documento_ocurrido_utc, and a composite index
                // joins its column names with underscores in declaration order.
                ix.SetDatabaseName(ix.Name ?? $"ix_{entityType.GetTableName()}_"
                    + ColumnList(ix.Properties));
            }
        }
    }

    /// <summary>
    /// Lines are stored as serialized JSON. A null result on reading becomes an empty list. The
    /// comparer checks lines element by element, hashes by count and snapshots with a copied list,
    /// so changes to the line contents are detected.
    /// </summary>
    private static void ConfigureTreasuryDocument(EntityTypeBuilder<TreasuryDocument> e)
    {
        e.ToTable("tesoreria_documento");
        e.HasKey(x => x.Id);
        // Ids come from the domain and are never generated by the database.
        e.Property(x => x.Id).HasColumnName("id").ValueGeneratedNever();
        e.Property(x => x.Number).HasColumnName("numero").HasMaxLength(30).IsRequired();
        e.Property(x => x.Kind).HasColumnName("tipo");
        e.Property(x => x.OccurredUtc).HasColumnName("ocurrido_utc");
        e.Property(x => x.PartyId).HasColumnName("tercero_id");
        e.Property(x => x.PartyName).HasColumnName("tercero_nombre").HasMaxLength(200).IsRequired();
        e.Property(x => x.PartyDocument).HasColumnName("tercero_documento").HasMaxLength(20);
        e.Property(x => x.Method).HasColumnName("medio_pago");
        e.Property(x => x.CashSessionId).HasColumnName("turno_caja_id");
        e.Property(x => x.Reference).HasColumnName("referencia").HasMaxLength(120);
        e.Property(x => x.Note).HasColumnName("nota").HasMaxLength(500);
        // Líneas como JSON en una sola columna.
        e.Property(x => x.Lines)
            .HasColumnName("lineas")
            .HasColumnType("jsonb")
            .HasConversion(
                v => JsonSerializer.Serialize(v, DocumentJson),
                s => JsonSerializer.Deserialize<List<TreasuryLine>>(s, DocumentJson) ?? new List<TreasuryLine>(),
                new ValueComparer<IReadOnlyList<TreasuryLine>>(
                    (a, c) => a.SequenceEqual(c),
                    v => v.Count,
                    v => v.ToList()));
        e.Property(x => x.Total).HasColumnName("total");
        e.Property(x => x.UserId).HasColumnName("usuario_id");
        e.Property(x => x.UserName).HasColumnName("usuario_nombre").HasMaxLength(80);
        e.Property(x => x.VoidedUtc).HasColumnName("anulado_utc");
        e.Property(x => x.VoidReason).HasColumnName("motivo_anulacion").HasMaxLength(300);
        e.Property(x => x.VoidedById).HasColumnName("anulado_por_id");
        e.Ignore(x => x.IsVoided);
        // The unique index covers all documents, voided ones included, so voiding a document does
        // not free its number.
        e.HasIndex(x => x.Number).IsUnique();
        e.HasIndex(x => x.OccurredUtc);
    }
}

internal sealed class LanverexHistoryRepository : NpgsqlHistoryRepository
{
    public const string MigrationIdColumn = "migracion_id";
    public const string ProductVersionColumn = "version_ef";

    public LanverexHistoryRepository(HistoryRepositoryDependencies dependencies) : base(dependencies) { }

    protected override void ConfigureTable(EntityTypeBuilder<HistoryRow> history)
    {
        // The base configuration runs first, so the default history mapping exists before the key
        // and column names are overridden.
        base.ConfigureTable(history);

        history.HasKey(h => h.MigrationId).HasName("pk_historial_migraciones");
        history.Property(h => h.MigrationId).HasColumnName(MigrationIdColumn);
        history.Property(h => h.ProductVersion).HasColumnName(ProductVersionColumn);
    }
}

/// <summary>
/// One instance wraps one context. Adds through any interface stay pending until SaveChangesAsync,
/// or until ForgetTracked discards them.
/// </summary>
internal sealed class EfRepositories : IUserRepository, IRoleRepository, IBusinessProfileRepository,
    IAuditLog, IUnitOfWork
{
    private readonly LanverexDbContext _db;
    public EfRepositories(LanverexDbContext db) { _db = db; }

    /// <summary>
    /// The GetAsync members are explicit implementations because several interfaces declare
    /// GetAsync, so callers must use the interface type to reach them.
    /// </summary>
    Task<User?> IUserRepository.GetAsync(Guid id, CancellationToken ct) =>
        _db.Users.FirstOrDefaultAsync(u => u.Id == id, ct);

    public Task<User?> FindByPinLookupAsync(string pinLookup, CancellationToken ct = default) =>
        _db.Users.FirstOrDefaultAsync(u => u.PinLookup == pinLookup, ct);

    /// <summary>
    /// With exceptUserId, a user's own row is ignored, so editing that user does not report their
    /// current PIN as taken. Null checks every user.
    /// </summary>
    public Task<bool> PinLookupInUseAsync(string pinLookup, Guid? exceptUserId,
        CancellationToken ct = default) =>
        _db.Users.AnyAsync(u => u.PinLookup == pinLookup && (exceptUserId == null || u.Id != exceptUserId), ct);

    public Task<bool> AnyAsync(CancellationToken ct = default) => _db.Users.AnyAsync(ct);

    /// <summary>
    /// When activeOnly is false, the filter passes every user.
    /// </summary>
    public async Task<IReadOnlyList<User>> ListAsync(bool activeOnly, CancellationToken ct = default) =>
        await _db.Users.Where(u => !activeOnly || u.IsActive).ToListAsync(ct);

    public void Add(User user) => _db.Users.Add(user);

    Task<Role?> IRoleRepository.GetAsync(Guid id, CancellationToken ct) =>
        _db.Roles.FirstOrDefaultAsync(r => r.Id == id, ct);

    public Task<Role?> GetByNameAsync(string name, CancellationToken ct = default) =>
        _db.Roles.FirstOrDefaultAsync(r => r.Name == name, ct);

    public async Task<IReadOnlyList<Role>> ListAsync(CancellationToken ct = default) =>
        await _db.Roles.ToListAsync(ct);

    public void Add(Role role) => _db.Roles.Add(role);

    /// <summary>
    /// Ordering by Id makes the chosen profile deterministic if more than one row exists; with no
    /// rows the result is null.
    /// </summary>
    Task<BusinessProfile?> IBusinessProfileRepository.GetAsync(CancellationToken ct) =>
        _db.BusinessProfiles.OrderBy(b => b.Id).FirstOrDefaultAsync(ct);

    public void Add(BusinessProfile profile) => _db.BusinessProfiles.Add(profile);

    public void Add(AuditEntry entry) => _db.AuditEntries.Add(entry);

    /// <summary>
    /// The returned entries are untracked, newest first, so edits to them are not saved. A take of
    /// 0 yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AuditEntry>> RecentAsync(int take, CancellationToken ct = default) =>
        await _db.AuditEntries.AsNoTracking()
            .OrderByDescending(a => a.OccurredUtc)
            .Take(take)
            .ToListAsync(ct);

    /// <summary>
    /// The comparison is strict, so an entry at exactly sinceUtc is not counted.
    /// </summary>
    public Task<int> CountSinceAsync(string action, Guid userId, DateTime sinceUtc,
        CancellationToken ct = default) =>
        _db.AuditEntries.CountAsync(a => a.Action == action && a.UserId == userId && a.OccurredUtc > sinceUtc, ct);

    public Task SaveChangesAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);

    /// <summary>
    /// Detaches every tracked entity, which drops unsaved adds and changes.
    /// </summary>
    public void ForgetTracked() => _db.ChangeTracker.Clear();
}
