/*
 * Manages API integrations. Each one gets a dedicated user account and a key, and only the key's
 * SHA-256 hash and a short visible prefix are stored. Every management call checks
 * "integrations.manage", adds an audit entry and then saves through the unit of work, so the entry
 * is committed with the change. AuthenticateAsync turns a presented key into an Actor for the
 * integration's account, with inventory permissions derived from its scopes. Usage counting runs
 * apart from those saves and ignores its failures, and every returned DTO shows today's counts
 * read by ToDtosAsync.
 */
using System.Security.Cryptography;
using System.Text;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Integrations;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Integrations;

public sealed class IntegrationService
{
    private readonly IDataStore data;
    private readonly IUnitOfWork uow;
    private readonly IAuditLog audit;
    private readonly IClock clock;
    private readonly IPasswordHasher hasher;
    private readonly IIntegrationUsageCounter usage;
    private readonly ReferenceData reference;

    /// <summary>
    /// Passed by RotateKeyAsync as the previous key's expiry; ToDtosAsync shows that expiry only
    /// while it is still in the future.
    /// </summary>
    public static readonly TimeSpan PreviousKeyGrace = TimeSpan.FromHours(24);

    public const string AuditCreated = "integrations.created";
    /// <summary>
    /// Used both for edits and for pause/resume in SetActiveAsync, with the detail text telling
    /// them apart.
    /// </summary>
    public const string AuditUpdated = "integrations.updated";
    public const string AuditKeyRotated = "integrations.key_rotated";
    public const string AuditRevoked = "integrations.revoked";
    /// <summary>Una escritura hecha con una llave de integración.</summary>
    public const string AuditApiWrite = "integrations.api_write";

    public IntegrationService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock,
        IPasswordHasher hasher, IIntegrationUsageCounter usage, ReferenceData reference)
    {
        this.data = data;
        this.uow = uow;
        this.audit = audit;
        this.clock = clock;
        this.hasher = hasher;
        this.usage = usage;
        this.reference = reference;
    }

    /// <summary>Activas primero, y las revocadas al final: esas son el registro.</summary>
    public async Task<IReadOnlyList<IntegrationDto>> ListAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("integrations.manage");
        // Sorting on a bool puts false before true, so rows with no RevokedUtc come first, each
        // group ordered by name.
        var rows = await data.ListAsync(
            data.Query<Integration>().OrderBy(i => i.RevokedUtc != null).ThenBy(i => i.Name), ct);
        return await ToDtosAsync(rows, ct);
    }

    /// <summary>
    /// Una integración nueva: su cuenta dedicada y su llave, en un solo paso.
    /// La llave en claro va en este retorno y en ningún otro.
    /// </summary>
    public async Task<IntegrationKeyDto> CreateAsync(Actor actor, SaveIntegrationRequest r,
        CancellationToken ct = default)
    {
        actor.Require("integrations.manage");
        // A null name becomes empty and is then rejected by EnsureValidAsync.
        var name = (r.Name ?? "").Trim();
        await EnsureValidAsync(name, null, r, ct);

        var accountName = "Integración: " + name;
        // The account's secret and lookup value are fresh random 32-character strings that are
        // hashed and never kept or returned. Its role comes from QuietestRoleAsync.
        var account = User.ForIntegration(accountName, await QuietestRoleAsync(ct),
            hasher.Hash(RandomSecret(32)), hasher.ComputeLookup(RandomSecret(32)));
        data.Add(account);

        var integration = new Integration(name, account.Id, clock.UtcNow);
        integration.Update(name, r.Scopes, r.Warehouses, r.PriceListId, r.RatePerMinute);
        var key = NewKey();
        // Called without an expiry for the previous key, as a new integration has none.
        integration.SetKey(Hash(key), Prefix(key));
        data.Add(integration);

        audit.Add(new AuditEntry(clock.UtcNow, AuditCreated, actor.UserId, null, actor.Terminal,
            name + ": " + string.Join(", ", integration.ScopeList)));
        // The account, the integration and the audit entry are all committed in this single save.
        await uow.SaveChangesAsync(ct);

        var dtos = await ToDtosAsync([integration], ct);
        return new IntegrationKeyDto(dtos[0], key);
    }

    public async Task<IntegrationDto> UpdateAsync(Actor actor, Guid id, SaveIntegrationRequest r,
        CancellationToken ct = default)
    {
        actor.Require("integrations.manage");
        var integration = await RequireAsync(id, ct);
        if (integration.IsRevoked)
            throw AppException.Conflict("integration.revoked", "La integración fue revocada: cree una nueva.");
        var name = (r.Name ?? "").Trim();
        // The integration's own id is passed so that keeping its current name is not reported as a
        // clash with itself.
        await EnsureValidAsync(name, id, r, ct);
        integration.Update(name, r.Scopes, r.Warehouses, r.PriceListId, r.RatePerMinute);

        // Su cuenta de sistema lleva el nombre de la app: que en Usuarios se lea
        // como de quién es el movimiento.
        var account = await data.FirstOrDefaultAsync(
            data.Query<User>().Where(u => u.Id == integration.UserId), ct);
        // If the account row is missing, the rename is skipped and the update still goes through.
        account?.Rename("Integración: " + integration.Name);

        audit.Add(new AuditEntry(clock.UtcNow, AuditUpdated, actor.UserId, null, actor.Terminal,
            integration.Name + ": " + string.Join(", ", integration.ScopeList)));
        await uow.SaveChangesAsync(ct);
        return (await ToDtosAsync([integration], ct))[0];
    }

    /// <summary>La llave nueva, y la anterior sigue sirviendo otras 24 horas.</summary>
    public async Task<IntegrationKeyDto> RotateKeyAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("integrations.manage");
        var integration = await RequireAsync(id, ct);
        var key = NewKey();
        // The third argument is the previous key's expiry, now plus PreviousKeyGrace. The lookup
        // in AuthenticateAsync matches either hash, and Accepts decides with the current time.
        integration.SetKey(Hash(key), Prefix(key), clock.UtcNow + PreviousKeyGrace);
        audit.Add(new AuditEntry(clock.UtcNow, AuditKeyRotated, actor.UserId, null, actor.Terminal,
            integration.Name + ": llave nueva; la anterior sirve 24 horas"));
        await uow.SaveChangesAsync(ct);
        var dtos = await ToDtosAsync([integration], ct);
        return new IntegrationKeyDto(dtos[0], key);
    }

    public async Task<IntegrationDto> SetActiveAsync(Actor actor, Guid id, bool active, CancellationToken ct = default)
    {
        actor.Require("integrations.manage");
        var integration = await RequireAsync(id, ct);
        integration.SetActive(active);
        audit.Add(new AuditEntry(clock.UtcNow, AuditUpdated, actor.UserId, null, actor.Terminal,
            integration.Name + ": " + (active ? "reanudada" : "pausada")));
        await uow.SaveChangesAsync(ct);
        return (await ToDtosAsync([integration], ct))[0];
    }

    /// <summary>Deshabilitada y no se puede reanudar: crear una nueva es la vía.</summary>
    public async Task<IntegrationDto> RevokeAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("integrations.manage");
        var integration = await RequireAsync(id, ct);
        integration.Revoke(clock.UtcNow);
        audit.Add(new AuditEntry(clock.UtcNow, AuditRevoked, actor.UserId, null, actor.Terminal,
            integration.Name));
        await uow.SaveChangesAsync(ct);
        return (await ToDtosAsync([integration], ct))[0];
    }

    /// <summary>
    /// Quién es una llave, y qué puede hacer. El actor es su cuenta: sus
    /// operaciones quedan firmadas por ella, como las de cualquier persona.
    /// </summary>
    public async Task<IntegrationCaller> AuthenticateAsync(string key, string? clientAddress,
        CancellationToken ct = default)
    {
        var candidate = (key ?? "").Trim();
        // Rejected before any hashing or query. A key from NewKey is 9 + 40 = 49 characters, so
        // the 100 cap leaves room and cuts off oversized input.
        if (!candidate.StartsWith("nxk_live_", StringComparison.Ordinal) || candidate.Length > 100)
            throw AppException.Unauthorized("api.key_invalid", "Falta la llave de la integración o no es válida.");

        // Only hashes are stored, so the candidate is hashed the same way and matched against the
        // current or the previous key hash.
        var hash = Hash(candidate);
        var now = clock.UtcNow;
        var integration = await data.FirstOrDefaultAsync(
            data.Query<Integration>().Where(i => i.KeyHash == hash || i.PreviousKeyHash == hash), ct);
        if (integration == null || !integration.Accepts(hash, now))
            throw AppException.Unauthorized("api.key_invalid", "Falta la llave de la integración o no es válida.");

        // Último uso: se guarda solo cuando la integración lo pide.
        if (integration.Touch(now)) await uow.SaveChangesAsync(ct);

        // Los mismos permisos que el alcance autoriza: el módulo sigue su propio control.
        var permissions = new HashSet<string>();
        // Both scopes may be present; the HashSet keeps "inventory.view" only once.
        if (integration.Allows("inventario.leer"))
            permissions.Add("inventory.view");
        if (integration.Allows("inventario.mover"))
        {
            permissions.Add("inventory.view");
            permissions.Add("inventory.manage");
            permissions.Add("inventory.transfers");
        }

        // With no client address the terminal reads like "API: Shop"; otherwise the address is
        // added in parentheses.
        var terminal = string.IsNullOrWhiteSpace(clientAddress) ? "API: " + integration.Name
            : $"API: {integration.Name} ({clientAddress})";
        return new IntegrationCaller(integration,
            new Actor(integration.UserId, "Integración: " + integration.Name, permissions, terminal, 0));
    }

    /// <summary>
    /// Va por fuera de las operaciones: un control de carga no debe quedar
    /// enganchado a la transaccion donde nacen los datos.
    /// </summary>
    public async Task CountAsync(Guid integrationId, bool write, CancellationToken ct = default)
    {
        // TodayAsync runs inside the try, so a failure loading the business profile is swallowed
        // too. Only cancellation propagates to the caller.
        try { await usage.CountAsync(integrationId, await TodayAsync(ct), write, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
    }

    private async Task EnsureValidAsync(string name, Guid? id, SaveIntegrationRequest r, CancellationToken ct)
    {
        if (name.Length == 0)
            throw new AppException(AppErrorKind.Validation, "integration.name_required", "La integración necesita un nombre.");
        // Names must be unique only among non-revoked integrations, so a revoked name can be
        // reused. On create, id is null and the Id test never excludes a row.
        if (await data.AnyAsync(data.Query<Integration>().Where(i =>
            i.Name == name && i.Id != id && i.RevokedUtc == null), ct))
            throw AppException.Conflict("integration.name_taken", "Ya hay una integración con ese nombre.");
        if (r.PriceListId is { } listId && !await data.AnyAsync(data.Query<PriceList>().Where(l => l.Id == listId), ct))
            throw AppException.NotFound("pricelist.not_found", "El tipo de precio no existe.");
        // Duplicates in the request are not an error: for [A, A, B] the store finds 2 warehouses
        // and the distinct count is 2, so it passes. A null or empty list skips the check.
        if (r.Warehouses is { Count: > 0 } warehouses
            && await data.CountAsync(data.Query<Warehouse>().Where(w => warehouses.Contains(w.Id)), ct)
            != warehouses.Distinct().Count())
            throw AppException.NotFound("warehouse.not_found", "Una de las bodegas no existe.");
    }

    /// <summary>Un rol de sistema primero y, entre ellos, el que tenga menos permisos.</summary>
    private async Task<Guid> QuietestRoleAsync(CancellationToken ct)
    {
        // Roles with IsSystem true sort first, then by fewest permission rows, and a role with no
        // rows counts as 0. For example, with system roles holding 5 and 2 permissions and a
        // non-system role holding 0, the system role with 2 is picked. With no roles at all, a
        // conflict is thrown.
        var roles = await data.ListAsync(data.Query<Role>().Select(r => new { r.Id, r.IsSystem }), ct);
        var counts = (await data.ListAsync(data.Query<RolePermission>().Select(p => p.RoleId), ct))
            .CountBy(id => id).ToDictionary(x => x.Key, x => x.Value);
        return (roles.OrderByDescending(r => r.IsSystem)
            .ThenBy(r => counts.GetValueOrDefault(r.Id))
            .FirstOrDefault()
            ?? throw AppException.Conflict("integration.no_role", "La instalación todavía no tiene roles.")).Id;
    }

    /// <summary>El día de la empresa, en su propia zona horaria.</summary>
    private async Task<DateOnly> TodayAsync(CancellationToken ct)
    {
        var now = clock.UtcNow;
        var profile = await reference.BusinessAsync(ct);
        // The UTC instant is converted to the business time zone before taking the date, so the
        // day boundary follows local midnight.
        return DateOnly.FromDateTime(clock.ToLocal(now, profile.TimeZoneId));
    }

    private async Task<Integration> RequireAsync(Guid id, CancellationToken ct) =>
        await data.FirstOrDefaultAsync(data.Query<Integration>().Where(i => i.Id == id), ct)
            ?? throw AppException.NotFound("integration.not_found", "La integración no existe.");

    /// <summary>
    /// El consumo de hoy y de ayer: hoy, cada vez; mañana, un renglón viejo.
    /// </summary>
    private async Task<IReadOnlyList<IntegrationDto>> ToDtosAsync(
        IReadOnlyList<Integration> list, CancellationToken ct)
    {
        var ids = list.Select(i => i.Id).ToList();
        var today = await TodayAsync(ct);
        // Loads rows from yesterday onward and keeps the latest per integration. If today is the
        // 10th and rows exist for the 9th and 10th, the 10th is used. If only the 9th exists, that
        // row fails the isToday test below and the counts are 0.
        var used = (await data.ListAsync(data.Query<IntegrationUsage>()
            .Where(u => ids.Contains(u.IntegrationId) && u.Day >= today.AddDays(-1)), ct))
            .GroupBy(u => u.IntegrationId).ToDictionary(g => g.Key, g => g.OrderByDescending(u => u.Day).First());
        // Every price list is loaded for the name lookup; an id with no match yields a null name.
        var lists = (await data.ListAsync(data.Query<PriceList>(), ct))
            .ToDictionary(l => l.Id, l => l.Name);
        return list.Select(i =>
        {
            var row = used.GetValueOrDefault(i.Id);
            var isToday = row != null && row.Day >= today;
            return new IntegrationDto(
                i.Id, i.Name, i.KeyPrefix, i.ScopeList, i.WarehouseList, i.PriceListId,
                i.PriceListId is { } l ? lists.GetValueOrDefault(l) : null,
                i.RatePerMinute, i.IsActive, i.IsRevoked, i.CreatedUtc, i.LastUsedUtc,
                i.PreviousKeyExpiresUtc is { } previous && previous > clock.UtcNow ? previous : null,
                isToday ? row!.Reads : 0, isToday ? row!.Writes : 0);
        }).ToList();
    }

    /// <summary>
    /// El secreto: 40 caracteres alfanuméricos, y un prefijo visible para
    /// reconocerla en una lista sin enseñarla entera.
    /// </summary>
    private static string NewKey() => "nxk_live_" + RandomSecret(40);

    /// <summary>
    /// Each character is drawn from the 62 letters and digits given here, using the cryptographic
    /// random number generator.
    /// </summary>
    private static string RandomSecret(int length) =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);

    /// <summary>
    /// Keeps the 9-character "nxk_live_" marker plus the first 4 random characters, 13 characters
    /// in all.
    /// </summary>
    private static string Prefix(string key) => key[..("nxk_live_".Length + 4)];

    /// <summary>
    /// Produces 64 lowercase hex characters. It is unsalted and deterministic, so the same key
    /// always gives the same hash, which lets AuthenticateAsync find it with an equality query.
    /// </summary>
    public static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
