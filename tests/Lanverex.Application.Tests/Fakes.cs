/*
 * Implements the persistence, audit, clock, user, role, hashing, profile and token abstractions
 * over one dictionary of in-memory lists keyed by entity type. Every service in a test can
 * therefore be handed the same Store and sees the others' writes at once. Saving only counts
 * calls, transactions run their work directly and locks do nothing. Numbers hands out document
 * numbers from a single counter, and NoModules reports every module as off.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Tests;

/// <summary>In-test stand-in for the persistence the Infrastructure part provides: one list per type.</summary>
internal sealed class Store : IDataStore, IUnitOfWork, ITransactionRunner, IAuditLog, IClock,
    IUserRepository, IRoleRepository, IPasswordHasher, IBusinessProfileRepository, ITokenService
{
    /// <summary>
    /// Keyed by the static type used at Add, so a query for a base or derived type does not find an
    /// entity that was added as another type.
    /// </summary>
    private readonly Dictionary<Type, List<object>> _sets = new();
    /// <summary>
    /// Settable so tests can move time forward; it starts at a fixed instant so date-based
    /// assertions repeat.
    /// </summary>
    public DateTime UtcNow { get; set; } = new(2026, 12, 15, 15, 0, 0, DateTimeKind.Utc);
    public int Saves { get; private set; }

    /// <summary>
    /// Creates the list for a type on first use, so a query for a type that was never added returns
    /// empty instead of failing.
    /// </summary>
    private List<object> Set<T>() => _sets.TryGetValue(typeof(T), out var s) ? s : _sets[typeof(T)] = new();
    /// <summary>
    /// Copies the list before AsQueryable, so each query is a snapshot: adding while enumerating
    /// does not throw, and later adds are not seen. The entities themselves are shared, so a change
    /// to one shows everywhere.
    /// </summary>
    public IQueryable<T> Query<T>() where T : class => Set<T>().Cast<T>().ToList().AsQueryable();
    public void Add<T>(T entity) where T : class => Set<T>().Add(entity);
    public void Remove<T>(T entity) where T : class => Set<T>().Remove(entity);
    public Task<List<T>> ListAsync<T>(IQueryable<T> query, CancellationToken ct = default) => Task.FromResult(query.ToList());
    public Task<T?> FirstOrDefaultAsync<T>(IQueryable<T> query, CancellationToken ct = default) => Task.FromResult(query.FirstOrDefault());
    public Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken ct = default) => Task.FromResult(query.Count());
    public Task<bool> AnyAsync<T>(IQueryable<T> query, CancellationToken ct = default) => Task.FromResult(query.Any());
    public Task LockAsync<T>(T entity, CancellationToken ct = default) where T : class => Task.CompletedTask;
    public Task LockIdAsync<T>(Guid id, CancellationToken ct = default, bool shared = false) where T : class => Task.CompletedTask;

    /// <summary>
    /// Entities sit in the lists as soon as they are added, so a save writes nothing; it only
    /// counts.
    /// </summary>
    public Task SaveChangesAsync(CancellationToken ct = default) { Saves++; return Task.CompletedTask; }
    /// <summary>
    /// Runs the work once, inline, with no transaction: a failing step leaves its earlier adds in
    /// the store.
    /// </summary>
    public Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken ct = default) => work();

    public void Add(AuditEntry entry) => Set<AuditEntry>().Add(entry);
    public Task<IReadOnlyList<AuditEntry>> RecentAsync(int take, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AuditEntry>>(Query<AuditEntry>().Take(take).ToList());
    public Task<int> CountSinceAsync(string action, Guid userId, DateTime sinceUtc, CancellationToken ct = default) =>
        Task.FromResult(Query<AuditEntry>().Count(a => a.Action == action && a.UserId == userId && a.OccurredUtc >= sinceUtc));

    /// <summary>
    /// The time zone is ignored: local and UTC times are equal, so a local day is the UTC day in
    /// every test.
    /// </summary>
    public DateTime ToLocal(DateTime utc, string? timeZoneId) => utc;
    public DateTime LocalToUtc(DateTime local, string? timeZoneId) => local;

    public Task<User?> GetAsync(Guid id, CancellationToken ct = default) => Task.FromResult(Query<User>().FirstOrDefault(u => u.Id == id));
    public Task<User?> FindByPinLookupAsync(string pinLookup, CancellationToken ct = default) =>
        Task.FromResult(Query<User>().FirstOrDefault(u => u.PinLookup == pinLookup));
    /// <summary>
    /// With a null exceptUserId, the lifted comparison u.Id != null is always true, so any user
    /// holding that lookup counts.
    /// </summary>
    public Task<bool> PinLookupInUseAsync(string pinLookup, Guid? exceptUserId, CancellationToken ct = default) =>
        Task.FromResult(Query<User>().Any(u => u.PinLookup == pinLookup && u.Id != exceptUserId));
    public Task<bool> AnyAsync(CancellationToken ct = default) => Task.FromResult(Query<User>().Any());
    public Task<IReadOnlyList<User>> ListAsync(bool activeOnly, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<User>>(Query<User>().Where(u => !activeOnly || u.IsActive).ToList());
    public void Add(User user) => Set<User>().Add(user);

    /// <summary>
    /// Explicit implementations, because IUserRepository and this interface share the GetAsync and
    /// ListAsync names.
    /// </summary>
    Task<Role?> IRoleRepository.GetAsync(Guid id, CancellationToken ct) => Task.FromResult(Query<Role>().FirstOrDefault(r => r.Id == id));
    public Task<Role?> GetByNameAsync(string name, CancellationToken ct = default) => Task.FromResult(Query<Role>().FirstOrDefault(r => r.Name == name));
    Task<IReadOnlyList<Role>> IRoleRepository.ListAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<Role>>(Query<Role>().ToList());
    public void Add(Role role) => Set<Role>().Add(role);

    /// <summary>
    /// Hashes with a readable prefix, so Verify is a plain comparison: a PIN of 1234 hashes to
    /// hash:1234 and looks up as lookup:1234.
    /// </summary>
    public string Hash(string secret) => "hash:" + secret;
    public bool Verify(string secret, string hash) => hash == "hash:" + secret;
    public string ComputeLookup(string pin) => "lookup:" + pin;

    /// <summary>
    /// Null when no profile was added, despite the non-null return type.
    /// </summary>
    Task<BusinessProfile> IBusinessProfileRepository.GetAsync(CancellationToken ct) => Task.FromResult(Query<BusinessProfile>().FirstOrDefault()!);
    public void Add(BusinessProfile profile) => Set<BusinessProfile>().Add(profile);

    /// <summary>
    /// The token is token: plus the user id and expires an hour after UtcNow; the role, terminal
    /// and remote flag are ignored.
    /// </summary>
    public (string Token, DateTime ExpiresAt) Issue(User user, Role role, string terminal, Guid? terminalId = null, bool remote = false) =>
        ("token:" + user.Id, UtcNow.AddHours(1));

    /// <summary>A user with a role holding the given permissions, both stored.</summary>
    public User AddUser(string name, string pin, params string[] permissions)
    {
        // The role is named after the user with " rol" appended, and it is stored before the user
        // that refers to it by id.
        var role = new Role(name + " rol", false, permissions);
        Add(role);
        var user = new User(name, role.Id, Hash(pin), ComputeLookup(pin));
        Add(user);
        return user;
    }
}

/// <summary>The brand the host would load from its brand package.</summary>
internal sealed class Brand : IBrandProvider
{
    public Lanverex.Contracts.BrandDto Current { get; } = new() { Id = "t", ProductName = "Lanverex", Manufacturer = "Fabricante" };
    public string ResolveAsset(string file) => file;
}

/// <summary>Document numbers in memory: kind and a running count; an offline block starts at SC-2001.</summary>
internal sealed class Numbers : INumberAllocator
{
    private int _next;
    /// <summary>
    /// One counter serves all kinds, so numbers interleave across kinds: the first call for any
    /// kind gets 1, and the next call for another kind gets 2.
    /// </summary>
    public Task<string> NextAsync(SeriesKind kind, CancellationToken ct = default) => Task.FromResult($"{kind}-{++_next}");
    public Task<string> NextForBranchAsync(SeriesKind kind, Guid branchId, CancellationToken ct = default) => NextAsync(kind, ct);
    /// <summary>
    /// Always the same prefix and start, whatever the kind or count.
    /// </summary>
    public Task<(string Prefix, long First)> ReserveBlockAsync(SeriesKind kind, int count, CancellationToken ct = default) =>
        Task.FromResult(("SC-", 2001L));
}

/// <summary>No licensed module enabled.</summary>
internal sealed class NoModules : IModuleGate
{
    public IReadOnlyCollection<ModuleKind> Enabled => [];
    public bool IsEnabled(ModuleKind module) => false;
}
