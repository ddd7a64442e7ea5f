/*
 * Runs the admin operations for users, roles, the audit history and backups, and checks a
 * permission on the Actor before each one. Write operations check their input against the
 * repositories, change the domain objects, add audit entries and then commit once through the unit
 * of work. Only after that commit are the queued antifraud-access notices sent to the owner. Grant
 * checks compare a role's licensed permissions and discount cap with the actor's own. Edits to
 * roles and users are rejected if no active user with "users.manage" would remain. The
 * pending-notice list belongs to the instance and is shared by every call made on it.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Auth;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Admin;

/// <summary>Gestión de usuarios, roles, historial y copias de seguridad.</summary>
public sealed class AdminService
{
    private readonly IUserRepository _users;
    private readonly IRoleRepository _roles;
    private readonly IPasswordHasher _hasher;
    private readonly IAuditLog _audit;
    private readonly IBackupService _backup;
    private readonly IBackupLocation _backupLocation;
    private readonly IClock _clock;
    private readonly IUnitOfWork _uow;
    private readonly IDataStore _data;
    private readonly FingerprintService _fingerprints;
    private readonly IOwnerNotifier _owner;
    /// <summary>
    /// Terminal and details text passes through Hide before any audit entry leaves this service.
    /// </summary>
    private readonly IHostPrivacy _host;
    /// <summary>
    /// Tells whether a module is enabled. Licensed uses it to ignore permissions of disabled
    /// modules.
    /// </summary>
    private readonly IModuleGate _modules;
    /// <summary>
    /// Messages queued by AntifraudChanged during one operation. WarnOwnerAsync sends them all in
    /// one notification and empties the list. Each operation that sends them starts with an empty
    /// list, so what an operation that failed had queued is never sent.
    /// </summary>
    private readonly List<string> _antifraudChanges = [];

    /// <summary>
    /// Only stores the dependencies. None is null-checked here.
    /// </summary>
    public AdminService(
        IUserRepository users,
        IRoleRepository roles,
        IPasswordHasher hasher,
        IAuditLog audit,
        IBackupService backup,
        IBackupLocation backupLocation,
        IClock clock,
        IUnitOfWork uow,
        IDataStore data,
        FingerprintService fingerprints,
        IOwnerNotifier owner,
        IHostPrivacy host,
        IModuleGate modules)
    {
        this._users = users;
        this._roles = roles;
        this._hasher = hasher;
        this._audit = audit;
        this._backup = backup;
        this._backupLocation = backupLocation;
        this._clock = clock;
        this._uow = uow;
        this._data = data;
        this._fingerprints = fingerprints;
        this._owner = owner;
        this._host = host;
        this._modules = modules;
    }

    /// <summary>Todos los usuarios con su rol, sin ver nunca el PIN ni su huella.</summary>
    public async Task<IReadOnlyList<UserDto>> GetUsersAsync(Actor actor, CancellationToken ct = default)
    {
        // The permission check runs before any query.
        actor.Require("users.manage");
        var now = _clock.UtcNow;

        // Sin esto, ver quién se puede entrar con huella exigía abrir uno por uno.
        var fingers = (await _data.ListAsync(
            _data.Query<UserFingerprint>().Select(f => new { f.UserId, f.Finger }), ct))
            .ToLookup(f => f.UserId, f => f.Finger);

        // Loads every user, including inactive ones, then drops deleted and integration accounts
        // and sorts by display name. A user without enrolled fingers gets an empty sequence from
        // the lookup, so an empty list. For rows (A,3) and (A,1), user A shows [1,3].
        var users = await _users.ListAsync(activeOnly: false, ct);
        return users.Where(u => u.DeletedUtc is null && !u.IsIntegration).OrderBy(u => u.DisplayName)
            .Select(u => ToDto(u, now,
                fingers: fingers[u.Id].Order().ToList())).ToList();
    }

    /// <summary>Un PIN que nadie conoce. Solo sirve para el hash; jamás se muestra.</summary>
    private async Task<string> UnknownPinAsync(CancellationToken ct)
    {
        // Loops until it draws a number whose lookup no user holds. GetInt32's upper bound is
        // exclusive, so the candidates run from 10,000,000 to 99,999,999 and always have eight
        // digits.
        while (true)
        {
            var candidate = System.Security.Cryptography.RandomNumberGenerator
                .GetInt32(10_000_000, 100_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Passes null as the excluded user because the new user does not exist yet.
            if (!await _users.PinLookupInUseAsync(_hasher.ComputeLookup(candidate), null, ct)) return candidate;
        }
    }

    public async Task<UserDto> CreateUserAsync(Actor actor, CreateUserRequest request, CancellationToken ct = default)
    {
        actor.Require("users.manage");
        _antifraudChanges.Clear();

        // The role must exist, or the call fails with NotFound. The actor must hold each of the
        // role's licensed permissions and at least its discount cap.
        var role = await RequireRoleAsync(request.RoleId, ct);
        EnsureCanGrant(actor, role, "asignar ese rol");

        var method = (LoginMethod)request.LoginMethod;

        // Quien entra solo con huella no necesita PIN: uno que nadie conoce solo sirve para llenar la columna.
        var pin = method == LoginMethod.Fingerprint && string.IsNullOrEmpty(request.Pin)
            ? await UnknownPinAsync(ct)
            : request.Pin ?? string.Empty;

        // The generated PIN is validated too. For other login methods, a missing PIN reaches this
        // check as an empty string.
        User.ValidatePinFormat(pin);
        var lookup = _hasher.ComputeLookup(pin);
        // Uniqueness is judged on the lookup value computed from the PIN. The separate hash is
        // what gets stored on the user.
        await EnsurePinFreeAsync(lookup, exceptUserId: null, ct);

        // The user is tracked before its fingerprints are applied under its Id. Nothing is
        // persisted until SaveChangesAsync below.
        var user = new User(request.DisplayName, role.Id, _hasher.Hash(pin), lookup);
        user.SetLoginMethod(method);
        user.SetBranches(request.BranchIds);
        _users.Add(user);

        // Consent is recorded first, then checked. Sending fingers without the consent flag fails
        // validation.
        RequireBiometricConsent(user, request.Fingers, request.BiometricConsent);
        // Returns the fingers enrolled afterwards. No removals apply to a new user.
        var fingers = await _fingerprints.ApplyAsync(user.Id, request.Fingers, null, ct);
        // A fingerprint-only user with zero fingers fails here, before anything is saved.
        EnsureFingerprintIfRequired(user, fingers);

        // Example details: "Ana (Cajero) · entra con huella (2 dedo(s))".
        _audit.Add(new AuditEntry(
            _clock.UtcNow, "users.created", actor.UserId, terminal: actor.Terminal,
            details: $"{user.DisplayName} ({role.Name}){MethodNote(user, fingers)}"));

        // A new user whose role can view Antifraude queues an owner notice.
        if (role.Has("antifraud.view"))
        {
            AntifraudChanged(actor, $"Se creó el usuario {user.DisplayName} con el rol {role.Name}, que puede consultar Antifraude.");
        }

        // Commit comes before the warning. Any earlier throw skips both, so nothing is saved and
        // nothing is announced.
        await _uow.SaveChangesAsync(ct);
        await WarnOwnerAsync(ct);
        return ToDto(user, _clock.UtcNow, role, fingers);
    }

    /// <summary>El usuario entra solo con su huella: sin una, nadie podría abrir la caja con él.</summary>
    private static void EnsureFingerprintIfRequired(User user, IReadOnlyList<int> fingers)
    {
        if (user.LoginMethod == LoginMethod.Fingerprint && fingers.Count == 0)
        {
            throw new AppException(AppErrorKind.Validation,
                "user.fingerprint_required",
                "Registre al menos una huella: este usuario entra solo con huella.");
        }
    }

    /// <summary>Qué hay que enterarse del método al mirar el historial, sin volver a abrir al usuario.</summary>
    private static string MethodNote(User user, IReadOnlyList<int> fingers) => user.LoginMethod switch
    {
        LoginMethod.Fingerprint => $" · entra con huella ({fingers.Count} dedo(s))",
        LoginMethod.PinOrFingerprint => $" · entra con PIN o huella ({fingers.Count} dedo(s))",
        _ => "",
    };

    public async Task<UserDto> UpdateUserAsync(Actor actor, Guid id, UpdateUserRequest request, CancellationToken ct = default)
    {
        actor.Require("users.manage");
        _antifraudChanges.Clear();

        // Unknown ids fail with NotFound before any role lookup.
        var user = await _users.GetAsync(id, ct) ?? throw AppException.NotFound("user.not_found", "Usuario no encontrado.");
        var newRole = await RequireRoleAsync(request.RoleId, ct);

        // No se puede editar a alguien que tiene más poder que uno, ni darle a nadie lo que no tiene uno.
        var currentRole = user.Role ?? await _roles.GetAsync(user.RoleId, ct);
        // Stops an actor from editing a user whose current role holds more than the actor does. If
        // that role cannot be loaded, the check is skipped.
        if (currentRole is not null) EnsureCanGrant(actor, currentRole, "modificar a ese usuario");
        // The new role is checked only when it actually differs from the current one.
        if (newRole.Id != user.RoleId) EnsureCanGrant(actor, newRole, "asignar ese rol");

        // Captured before anything changes. It is used further down to log an unlock entry when a
        // new PIN is written.
        var wasLocked = user.IsLocked(_clock.UtcNow);

        var roleChanged = newRole.Id != user.RoleId;
        var previousRole = roleChanged ? user.Role ?? await _roles.GetAsync(user.RoleId, ct) : null;
        // A notice is queued only when antifraud.view differs between the old and new role. Moving
        // from a role with it to a role without it queues the "ya no puede" text.
        if (previousRole is not null && previousRole.Has("antifraud.view") != newRole.Has("antifraud.view"))
        {
            AntifraudChanged(actor, newRole.Has("antifraud.view")
                ? $"{user.DisplayName} pasó al rol {newRole.Name} y ahora puede consultar Antifraude."
                : $"{user.DisplayName} pasó al rol {newRole.Name} y ya no puede consultar Antifraude.");
        }

        // These changes happen in memory before the checks below. If a check throws,
        // SaveChangesAsync is never reached.
        user.Rename(request.DisplayName);
        user.ChangeRole(newRole.Id);
        user.SetBranches(request.BranchIds);
        if (request.IsActive) user.Activate(); else user.Deactivate();

        // Compared as integers because the request carries a different enum type than the domain.
        if (request.LoginMethod is { } modo && (int)modo != (int)user.LoginMethod)
        {
            // AllowsPin is read before and after the switch. Leaving fingerprint-only login for a
            // method that allows a PIN requires the request to supply one.
            var teníaPin = user.AllowsPin;
            user.SetLoginMethod((LoginMethod)modo);
            if (!teníaPin && user.AllowsPin && string.IsNullOrEmpty(request.Pin))
            {
                // Al usuario que solo entraba con huella no se le inventó un PIN: se le pregunta el suyo.
                throw new AppException(AppErrorKind.Validation,
                    "user.pin_required",
                    "Escriba el PIN con el que va a entrar este usuario.");
            }
        }

        RequireBiometricConsent(user, request.Fingers, request.BiometricConsent);
        // Unlike creation, this passes the fingers to remove as well as those to enrol.
        var fingers = await _fingerprints.ApplyAsync(user.Id, request.Fingers, request.RemoveFingers, ct);
        EnsureFingerprintIfRequired(user, fingers);

        // Solo cuando se escribe uno nuevo. Un usuario que entra solo con huella no tiene PIN ni lo necesita.
        if (!string.IsNullOrEmpty(request.Pin))
        {
            // Runs only when a new PIN is written. Otherwise the stored hash and lookup stay as
            // they are.
            User.ValidatePinFormat(request.Pin);
            var lookup = _hasher.ComputeLookup(request.Pin);
            // Excludes this user, so typing the user's own current PIN again is not a conflict.
            await EnsurePinFreeAsync(lookup, user.Id, ct);
            user.SetPin(_hasher.Hash(request.Pin), lookup);
        }

        // Checks against the edited user and its new role instead of the stored ones. This rejects
        // demoting or deactivating the last active user with "users.manage".
        await EnsureAnAdministratorRemainsAsync(changedUser: user, changedUserRole: newRole, changedRole: null, ct);

        // Example details: "Ana (Cajero) inactivo PIN cambiado", plus the method note.
        _audit.Add(new AuditEntry(
            _clock.UtcNow,
            "users.updated",
            actor.UserId,
            terminal: actor.Terminal,
            details:
                $"{user.DisplayName} ({newRole.Name})" +
                $"{(user.IsActive ? "" : " inactivo")}" +
                $"{(!string.IsNullOrEmpty(request.Pin) ? " PIN cambiado" : "")}" +
                MethodNote(user, fingers)));

        if (!string.IsNullOrEmpty(request.Pin))
        {
            _audit.Add(new AuditEntry(_clock.UtcNow, "users.pin_changed", actor.UserId, terminal: actor.Terminal, details: user.DisplayName));
            // The unlock entry is written only if the user was locked when the call began.
            if (wasLocked)
            {
                // Quedar desbloqueado es un cambio de estado, no solo el PIN.
                _audit.Add(new AuditEntry(_clock.UtcNow, "auth.user_unlocked", actor.UserId, terminal: actor.Terminal, details: user.DisplayName));
            }
        }

        // All audit entries and changes commit together, and notices go out only after that.
        await _uow.SaveChangesAsync(ct);
        await WarnOwnerAsync(ct);
        return ToDto(user, _clock.UtcNow, newRole, fingers);
    }

    public async Task<IReadOnlyList<RoleDto>> GetRolesAsync(Actor actor, CancellationToken ct = default)
    {
        // Either permission is enough to list roles.
        if (!actor.Has("roles.manage"))
        {
            // El combo de roles también lo necesita quien crea usuarios: basta poder listarlos.
            actor.Require("users.manage");
        }

        var roles = await _roles.ListAsync(ct);
        // Roles are returned sorted by name, with their permissions sorted in ToDto.
        return roles.OrderBy(r => r.Name).Select(ToDto).ToList();
    }

    /// <summary>
    /// Merges the catalog keys with every known permission, removes duplicates and keeps only
    /// licensed ones.
    /// </summary>
    public IReadOnlyList<PermissionDto> GetPermissions()
    {
        // Incluye también los permisos que no están en el catálogo, con su clave como nombre.
        return PermissionCatalog.Entries.Select(e => e.Key)
            .Concat(Lanverex.Domain.Users.Permissions.All)
            .Distinct()
            .Where(Licensed)
            .Select(p =>
            {
                // A key without a catalog entry gets its key as its name, area "Administración",
                // group "Otros" and empty help.
                var entry = PermissionCatalog.Find(p);
                return entry is null
                    ? new PermissionDto(p, p, Lanverex.Domain.Users.Permissions.Sensitive.Contains(p), "Administración", "Otros", "")
                    : new PermissionDto(p, entry.Name, Lanverex.Domain.Users.Permissions.Sensitive.Contains(p), entry.Area, entry.Group, entry.Help);
            })
            .ToList();
    }

    /// <summary>Crea un rol nuevo con los permisos y el tope de descuento que se indiquen.</summary>
    public async Task<RoleDto> CreateRoleAsync(Actor actor, SaveRoleRequest request, CancellationToken ct = default)
    {
        // Requires roles.manage, then clears pending notices left from any earlier call.
        actor.Require("roles.manage");
        _antifraudChanges.Clear();
        // The name is checked trimmed. Any existing role with that name is a conflict.
        await EnsureRoleNameFreeAsync(request.Name, null, ct);
        // Every requested permission, licensed or not, must be one the actor holds. The discount
        // cap may not exceed the actor's.
        EnsureCanGrant(actor, request.Permissions, request.MaxDiscountPercent, "crear un rol con esos permisos");

        // Roles created here are never system roles.
        var role = new Role(request.Name, isSystem: false, request.Permissions);
        role.SetMaxDiscount(request.MaxDiscountPercent);
        _roles.Add(role);

        _audit.Add(new AuditEntry(_clock.UtcNow, "roles.created", actor.UserId, terminal: actor.Terminal,
            details: $"{role.Name}: {string.Join(",", request.Permissions)}"));

        if (role.Has("antifraud.view"))
        {
            AntifraudChanged(actor, $"Se creó el rol {role.Name} con permiso para consultar Antifraude.");
        }

        await _uow.SaveChangesAsync(ct);
        await WarnOwnerAsync(ct);
        return ToDto(role);
    }

    /// <summary>Actualiza el nombre, los permisos y el tope de descuento de un rol.</summary>
    public async Task<RoleDto> UpdateRoleAsync(Actor actor, Guid id, SaveRoleRequest request, CancellationToken ct = default)
    {
        actor.Require("roles.manage");
        _antifraudChanges.Clear();
        var role = await RequireRoleAsync(id, ct);
        await EnsureRoleNameFreeAsync(request.Name, id, ct);
        // System roles cannot be renamed. The comparison is ordinal against the trimmed name, so
        // even a change in letter case counts as a rename.
        if (role.IsSystem && !string.Equals(role.Name, request.Name.Trim(), StringComparison.Ordinal))
        {
            throw AppException.Conflict("role.system_rename", "Los roles de fábrica no se pueden renombrar.");
        }
        // Both the role as stored and the requested permissions must be within the actor's own
        // grants.
        EnsureCanGrant(actor, role, "modificar ese rol");
        EnsureCanGrant(actor, request.Permissions, request.MaxDiscountPercent, "dar esos permisos");
        // Despite its name, this holds whether the role had antifraud.view before the change.
        var perdioAntifraude = role.Has("antifraud.view");
        role.Rename(request.Name);
        // Permissions of disabled modules are kept alongside the requested ones. If a role holds X
        // from a disabled module and the request is [A,B], the role ends with [A,B,X].
        role.SetPermissions(request.Permissions.Concat(
            role.Permissions.Select(p => p.Permission).Where(p => !Licensed(p))));
        if (perdioAntifraude != role.Has("antifraud.view"))
        {
            AntifraudChanged(actor, perdioAntifraude
                ? $"Al rol {role.Name} se le quitó el permiso de consultar Antifraude."
                : $"Al rol {role.Name} se le dio el permiso de consultar Antifraude.");
        }

        role.SetMaxDiscount(request.MaxDiscountPercent);

        // Passes the edited role in place of the stored one, so removing "users.manage" from the
        // only administrators' role is rejected.
        await EnsureAnAdministratorRemainsAsync(null, null, role, ct);

        // The details list only the requested permissions, not the unlicensed ones that were kept.
        _audit.Add(new AuditEntry(_clock.UtcNow, "roles.updated", actor.UserId, terminal: actor.Terminal,
            details: $"{role.Name}: {string.Join(",", request.Permissions)}"));

        await _uow.SaveChangesAsync(ct);
        await WarnOwnerAsync(ct);
        return ToDto(role);
    }

    /// <summary>
    /// Audit action name used for every change to who can view Antifraude.
    /// </summary>
    public const string AntifraudAccessChanged = "security.antifraud_access";

    private void AntifraudChanged(Actor actor, string text)
    {
        // The queued text gets the actor's name appended. The audit details keep the bare text,
        // since the entry already carries the actor's id.
        _antifraudChanges.Add(text + " Lo hizo " + actor.DisplayName + ".");
        _audit.Add(new AuditEntry(
            _clock.UtcNow,
            AntifraudAccessChanged,
            actor.UserId,
            terminal: actor.Terminal,
            details: text));
    }

    private async Task WarnOwnerAsync(CancellationToken ct)
    {
        // Without queued changes, no notification is sent.
        if (_antifraudChanges.Count == 0)
        {
            return;
        }

        // Todos los cambios de este cuadro son una sola protección que se toca, así que salen juntos en vez de llegar uno por correo: la quinta alerta seguida sobre la misma puerta es la que se ignora.
        var body = string.Join(Environment.NewLine, _antifraudChanges);
        // The list is cleared before sending, so a failed send leaves nothing to leak into the
        // next operation.
        _antifraudChanges.Clear();

        try
        {
            // Cancellation still propagates. Any other failure is swallowed because the change is
            // already committed.
            await _owner.NotifyAsync("Cambió quién puede consultar Antifraude", body, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Un correo que no sale no puede deshacer el cambio de acceso que ya quedó en la base.
        }
    }

    public async Task<IReadOnlyList<AuditEntryDto>> GetAuditAsync(Actor actor, int take, CancellationToken ct = default)
    {
        actor.Require("audit.view");
        // The take count is clamped, so 0 becomes 1 and 5000 becomes 1000.
        var entries = await _audit.RecentAsync(Math.Clamp(take, 1, 1000), ct);
        // El historial muestra el nombre de quien hizo la acción, no su identificador.
        var users = await _users.ListAsync(activeOnly: true, ct);
        // Only active users are loaded. An id not found here shows as a null name.
        var names = users.ToDictionary(u => u.Id, u => u.DisplayName);
        string? Name(Guid? id) => id is not null && names.TryGetValue(id.Value, out var n) ? n : null;

        // Terminal and details pass through Hide before they are returned.
        return entries.Select(e => new AuditEntryDto(
            e.Id, e.OccurredUtc, e.Action, Name(e.UserId), Name(e.AuthorizedById),
            _host.Hide(e.Terminal), _host.Hide(e.Details)))
            .ToList();
    }

    public async Task<PagedResult<AuditEntryDto>> QueryAuditAsync(
        Actor actor,
        AuditQuery query,
        CancellationToken ct = default)
    {
        actor.Require("audit.view");

        // A reversed range is swapped, so From 10 and To 3 becomes From 3 and To 10.
        var (from, to) = query.To < query.From ? (query.To, query.From) : (query.From, query.To);
        // The time zone comes from the first business profile, falling back to "America/Bogota".
        var timeZoneId = await _data.FirstOrDefaultAsync(_data.Query<BusinessProfile>().Select(b => b.TimeZoneId), ct) ?? "America/Bogota";
        // La fecha del filtro se lee en el reloj del comerciante, no en UTC: de otra forma un
        // "solo hoy" trae los registros de madrugada del día anterior en COT.
        var start = _clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), timeZoneId);
        // The end is exclusive, at local midnight after the last day. In a zone five hours behind
        // UTC, a single-day filter covers 05:00 UTC to 05:00 UTC the next day.
        var end = _clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), timeZoneId);

        var baseQuery = _data.Query<AuditEntry>()
            .Where(a => a.OccurredUtc >= start && a.OccurredUtc < end);
        var actions = query.Actions;
        if (actions is not null && actions.Count > 0)
        {
            // A null or empty action list applies no action filter.
            baseQuery = baseQuery.Where(a => actions.Contains(a.Action));
        }

        var everyone = (await _users.ListAsync(activeOnly: true, ct))
            .ToDictionary(u => u.Id, u => u.DisplayName);

        string? Name(Guid? id) => id is not null && everyone.TryGetValue(id.Value, out var n) ? n : null;

        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            // The search is upper-cased and matched against details, terminal, or the names of the
            // acting and authorizing users.
            var text = query.Search.Trim().ToUpperInvariant();
            // Matching user ids are found in memory among active users and passed into the query
            // as a list.
            var named = everyone.Where(u => u.Value.ToUpperInvariant().Contains(text)).Select(u => u.Key).ToList();
            baseQuery = baseQuery.Where(a =>
                (a.Details != null && a.Details.ToUpper().Contains(text)) ||
                (a.Terminal != null && a.Terminal.ToUpper().Contains(text)) ||
                (a.UserId != null && named.Contains(a.UserId.Value)) ||
                (a.AuthorizedById != null && named.Contains(a.AuthorizedById.Value)));
        }

        // The total is counted before paging, so it reflects every matching entry.
        var totalCount = await _data.CountAsync(baseQuery, ct);
        // Pages are zero-based and negative page numbers become 0. Page 2 with size 50 skips 100
        // entries, newest first.
        var pageSize = Math.Clamp(query.PageSize, 1, 500);
        var items = await _data.ListAsync(
            baseQuery.OrderByDescending(a => a.OccurredUtc).Skip(Math.Max(0, query.Page) * pageSize).Take(pageSize), ct);

        return new PagedResult<AuditEntryDto>(items.Select(e => new AuditEntryDto(
            e.Id, e.OccurredUtc, e.Action, Name(e.UserId), Name(e.AuthorizedById),
            _host.Hide(e.Terminal), _host.Hide(e.Details))).ToList(), totalCount);
    }

    public async Task<IReadOnlyList<string>> AuditActionsAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("audit.view");
        // Returns each distinct action name once, in alphabetical order, for use as filter
        // choices.
        return await _data.ListAsync(_data.Query<AuditEntry>().Select(a => a.Action).Distinct().OrderBy(a => a), ct);
    }

    public BackupLocationDto GetBackupLocation(Actor actor)
    {
        // Every backup operation requires backup.run. The location methods just delegate.
        actor.Require("backup.run");
        return _backupLocation.Get();
    }

    public FolderListingDto BrowseBackupFolders(Actor actor, string? path)
    {
        actor.Require("backup.run");
        return _backupLocation.Browse(path);
    }

    public FolderListingDto CreateBackupFolder(Actor actor, CreateFolderRequest request)
    {
        actor.Require("backup.run");
        return _backupLocation.CreateFolder(request.Parent, request.Name);
    }

    public async Task<BackupLocationDto> SaveBackupLocationAsync(Actor actor, SaveBackupLocationRequest request, CancellationToken ct = default)
    {
        actor.Require("backup.run");
        // The location is saved right away by the backup location service. Only the audit entry
        // waits for SaveChangesAsync.
        var saved = _backupLocation.Save(request);
        // Example details: "D:\Copias · copia en E:\Copias" when a secondary directory is set.
        _audit.Add(new AuditEntry(_clock.UtcNow, "backup.location", actor.UserId, terminal: actor.Terminal,
            details: saved.SecondaryDirectory is null ? saved.Directory : $"{saved.Directory} · copia en {saved.SecondaryDirectory}"));
        await _uow.SaveChangesAsync(ct);
        return saved;
    }

    public async Task<BackupResultDto> RunBackupAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("backup.run");
        // A result with Success false is logged as backup.failed with its error text. A success
        // logs only the file name.
        var result = await _backup.RunAsync("manual", ct);
        _audit.Add(new AuditEntry(_clock.UtcNow, result.Success ? "backup.completed" : "backup.failed",
            actor.UserId, terminal: actor.Terminal,
            details: result.Success ? Path.GetFileName(result.FilePath)! : result.Error));
        await _uow.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>Un permiso cuenta solo si el módulo al que pertenece está activo en la licencia.</summary>
    private bool Licensed(string permission)
    {
        // A permission without a module always counts as licensed.
        var module = PermissionCatalog.ModuleOf(permission);
        return module is null || _modules.IsEnabled(module.Value);
    }

    private static void EnsureCanGrant(Actor actor, IEnumerable<string> permissions, decimal maxDiscountPercent, string what)
    {
        // Any single permission the actor lacks fails the check. So does a cap above the actor's:
        // an actor capped at 10 cannot grant 15.
        if (permissions.Any(p => !actor.Has(p)) || maxDiscountPercent > actor.MaxDiscountPercent)
        {
            throw AppException.Forbidden("auth.cannot_grant",
                $"No puede {what}: incluye permisos o un descuento que usted no tiene.");
        }
    }

    /// <summary>No se puede tocar un rol con más poder que el propio: cuentan solo sus permisos con licencia.</summary>
    private void EnsureCanGrant(Actor actor, Role role, string what)
        => EnsureCanGrant(actor, role.Permissions.Select(p => p.Permission).Where(Licensed), role.MaxDiscountPercent, what);

    /// <summary>
    /// Missing roles fail with NotFound.
    /// </summary>
    private async Task<Role> RequireRoleAsync(Guid id, CancellationToken ct)
        => await _roles.GetAsync(id, ct) ?? throw AppException.NotFound("role.not_found", "Rol no encontrado.");

    private async Task EnsurePinFreeAsync(string lookup, Guid? exceptUserId, CancellationToken ct)
    {
        // Conflict when another user already has the same lookup value.
        if (await _users.PinLookupInUseAsync(lookup, exceptUserId, ct))
            throw AppException.Conflict("user.pin_taken", "Ese PIN ya lo usa otro usuario. Elija uno diferente.");
    }

    private async Task EnsureRoleNameFreeAsync(string name, Guid? exceptId, CancellationToken ct)
    {
        var other = await _roles.GetByNameAsync(name.Trim(), ct);
        // A role may keep its own name, since its id is the excluded one.
        if (other is not null && other.Id != exceptId)
        {
            throw AppException.Conflict("role.name_taken", "Ya existe un rol con ese nombre.");
        }
    }

    private async Task EnsureAnAdministratorRemainsAsync(User? changedUser, Role? changedUserRole, Role? changedRole, CancellationToken ct)
    {
        // Starts from the stored roles and overrides them with the edited in-memory versions, so
        // the check sees unsaved changes.
        var allRoles = (await _roles.ListAsync(ct)).ToDictionary(r => r.Id);
        if (changedRole is not null)
        {
            allRoles[changedRole.Id] = changedRole;
        }

        if (changedUserRole is not null)
        {
            allRoles[changedUserRole.Id] = changedUserRole;
        }

        // The edited user replaces its stored copy. IsActive is checked again, so a user
        // deactivated in this edit no longer counts.
        var users = (await _users.ListAsync(activeOnly: true, ct))
            .Select(u => changedUser is not null && u.Id == changedUser.Id ? changedUser : u);
        var anyAdmin = users.Any(u => u.IsActive && allRoles.TryGetValue(u.RoleId, out var r) && r.Has("users.manage"));
        if (!anyAdmin)
        {
            throw AppException.Conflict("admin.last_admin",
                "Debe quedar al menos un usuario activo con permiso para administrar usuarios.");
        }
    }

    /// <summary>
    /// The role name comes from the given role, then the loaded navigation, else an empty string.
    /// Fingers default to an empty list.
    /// </summary>
    private static UserDto ToDto(User u, DateTime now, Role? role = null, IReadOnlyList<int>? fingers = null) =>
        new(u.Id, u.DisplayName, u.RoleId, role?.Name ?? u.Role?.Name ?? string.Empty,
            u.IsActive, u.IsLocked(now), u.LastLoginUtc, (UserLoginMethod)u.LoginMethod, fingers ?? Array.Empty<int>(),
            u.BiometricConsentUtc, u.AllowedBranches);

    /// <summary>Sin huella que registrar no se pide consentimiento: no hay nada que autorizar.</summary>
    private void RequireBiometricConsent(User user, IReadOnlyList<FingerEnrollmentDto>? fingers, bool consent)
    {
        // Consent is recorded whenever the flag is set, even without fingers. Once it is recorded,
        // later calls pass without the flag.
        if (consent) user.RecordBiometricConsent(_clock.UtcNow);
        if (fingers is { Count: > 0 } && user.BiometricConsentUtc is null)
        {
            throw new AppException(AppErrorKind.Validation, "fingerprint.consent",
                "Para registrar la huella marque que la persona autorizó su uso. Es voluntario: si no la autoriza, entra con PIN.");
        }
    }

    /// <summary>
    /// Permissions are returned sorted by key.
    /// </summary>
    private static RoleDto ToDto(Role r) =>
        new(r.Id, r.Name, r.IsSystem, r.Permissions.Select(p => p.Permission).OrderBy(p => p).ToList(), r.MaxDiscountPercent);
}
