using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Users;
using Microsoft.Extensions.Options;

namespace Lanverex.Application.Auth;

/// <summary>
/// Login y refresco de sesión. Reglas de negocio (PIN o huella sola, intentos con
/// candado que se alarga, terminal autorizada, anti-fuerza-bruta), no código del cliente.
/// </summary>
public sealed class AuthService
{
    private readonly IUserRepository _users;
    private readonly IRoleRepository _roles;
    private readonly IPasswordHasher _hasher;
    private readonly ITokenService _tokens;
    private readonly ITerminalGate _terminals;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly IUnitOfWork _uow;
    private readonly LoginAttemptThrottle _throttle;
    private readonly FingerprintService _fingerprints;
    private readonly IBusinessProfileRepository _business;
    private readonly IRequestOrigin _origin;
    private readonly IRemoteAccessSettings _remoteAccess;
    private readonly Retail.ReferenceData _reference;
    private readonly SecurityOptions _opt;

    public AuthService(
        IUserRepository users, IRoleRepository roles, IPasswordHasher hasher, ITokenService tokens,
        ITerminalGate terminals, IAuditLog audit, IClock clock, IUnitOfWork uow, LoginAttemptThrottle throttle,
        FingerprintService fingerprints, IBusinessProfileRepository business, IOptions<SecurityOptions> options,
        IRequestOrigin origin, IRemoteAccessSettings remoteAccess, Retail.ReferenceData reference)
    {
        _users = users; _roles = roles; _hasher = hasher; _tokens = tokens; _terminals = terminals;
        _audit = audit; _clock = clock; _uow = uow; _throttle = throttle; _fingerprints = fingerprints;
        _business = business; _origin = origin; _remoteAccess = remoteAccess; _reference = reference;
        _opt = options.Value;
    }

    // ---------------------------------------------------------- acceso remoto

    /// <summary>Añade al detalle el origen del ingreso, solo si viene de fuera de la red del local.</summary>
    private string? RemoteDetail(string? detail = null) =>
        _origin.IsRemote
            ? string.Join(" · ", new[] { detail, "desde Internet", _origin.ClientAddress }.Where(x => !string.IsNullOrEmpty(x)))
            : detail;

    /// <summary>El encargado puede apagar el acceso desde Internet sin desconectar el local.</summary>
    private void RequireRemoteEnabled()
    {
        if (_origin.IsRemote && !_remoteAccess.Enabled)
            throw AppException.Forbidden("remote.disabled", "El acceso desde Internet está apagado en el equipo del local.");
    }

    // ------------------------------------------------------------ usuarios

    public async Task<IReadOnlyList<LoginUserDto>> GetLoginUsersAsync(bool includeRoles, CancellationToken ct = default)
    {
        var users = await _users.ListAsync(activeOnly: true, ct);
        return users.OrderBy(u => u.DisplayName)
            .Select(u => new LoginUserDto(u.Id, u.DisplayName, includeRoles ? u.Role?.Name ?? string.Empty : string.Empty, (UserLoginMethod)u.LoginMethod))
            .ToList();
    }

    // ------------------------------------------------------------- huella

    public async Task<SessionDto> LoginWithFingerprintAsync(FingerprintLoginRequest request, CancellationToken ct = default)
    {
        RequireRemoteEnabled();
        // This runs after RequireRemoteEnabled, so with remote access off the caller gets
        // remote.disabled rather than this code.
        if (_origin.IsRemote) throw AppException.Forbidden("remote.fingerprint", "Desde Internet se ingresa con el PIN.");
        var now = _clock.UtcNow;
        // The cap is keyed by a hash of the device, not the user, because the user is unknown
        // until the image matches. A failed fingerprint still uses one of the minute's attempts.
        using var turn = await _throttle.EnterAsync(DeviceKey(request.DeviceId), now, _opt.MaxLoginAttemptsPerMinute, ct);

        var user = await _fingerprints.IdentifyAsync(request.Image, ct);
        // A failed fingerprint never calls RegisterFailedAttempt, so it cannot start a lockout;
        // only the per-device cap limits it. The audit entry is saved before throwing so it is
        // kept.
        if (user is null || !user.IsActive || !user.AllowsFingerprint)
        {
            _audit.Add(new AuditEntry(now, "auth.login_failed", null, null,
                request.Terminal, "huella no reconocida"));
            await _uow.SaveChangesAsync(ct);
            throw AppException.Unauthorized("auth.fingerprint", "Huella no reconocida. Intente de nuevo o entre con su nombre.");
        }
        // The lock is checked after the match, so a user locked by wrong PINs cannot get in with a
        // fingerprint.
        if (user.IsLocked(now))
            throw new AppException(AppErrorKind.Locked, "auth.locked", $"Usuario bloqueado por intentos fallidos. Intente de nuevo en {MinutesLeft(user, now)} min.");

        // La huella reconocida no tiene PIN que comprobar: se completa el ingreso igual.
        return await CompleteLoginAsync(user, new PinLoginRequest(user.Id, string.Empty, request.Terminal, request.Platform,
            request.DeviceId, request.OrderTaker), now, ct);
    }

    /// <summary>Un hash de los datos del equipo, para medir los intentos de la huella como los del PIN.</summary>
    internal static Guid DeviceKey(string deviceId) =>
        new(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes("huella:" + deviceId)));

    public async Task<SessionDto> LoginWithPinAsync(PinLoginRequest request, CancellationToken ct = default)
    {
        RequireRemoteEnabled();
        var now = _clock.UtcNow;
        // The attempt counts before the user lookup, so unknown and inactive ids are capped too.
        // They get the same auth.invalid answer as a wrong PIN.
        using var turn = await _throttle.EnterAsync(request.UserId, now, _opt.MaxLoginAttemptsPerMinute, ct);

        var user = await _users.GetAsync(request.UserId, ct);
        if (user is null || !user.IsActive)
            throw AppException.Unauthorized("auth.invalid", "Usuario o PIN incorrecto.");
        // The lock is checked before the PIN, so while it lasts even a correct PIN is refused and
        // the lock is not lengthened.
        if (user.IsLocked(now))
            throw new AppException(AppErrorKind.Locked, "auth.locked", $"Usuario bloqueado por intentos fallidos. Intente de nuevo en {MinutesLeft(user, now)} min.");

        if (!user.AllowsPin)
            throw AppException.Forbidden("auth.fingerprint_only", "Este usuario entra con su huella: póngala en el lector.");

        // Los candados miden por minutos: con el candado en pie no se compara nada.
        if (string.IsNullOrEmpty(request.Pin) || !_hasher.Verify(request.Pin, user.PinHash))
        {
            // Math.Max keeps the ceiling at least the base lockout. Example: LockoutMinutes 5 and
            // MaxLockoutMinutes 0 give a ceiling of 5.
            var locked = user.RegisterFailedAttempt(now,
                _opt.MaxFailedAttempts,
                TimeSpan.FromMinutes(_opt.LockoutMinutes),
                maxLockout: TimeSpan.FromMinutes(Math.Max(_opt.LockoutMinutes, _opt.MaxLockoutMinutes)));
            // En el registro queda desde dónde intentaron: un PIN probado desde Internet no es uno del local.
            _audit.Add(new AuditEntry(now, "auth.login_failed", user.Id, null, request.Terminal, RemoteDetail()));
            if (locked)
                _audit.Add(new AuditEntry(now, "auth.user_locked", user.Id, null, request.Terminal, RemoteDetail($"{MinutesLeft(user, now)} min")));
            // The save happens before the throw. Otherwise the failed-attempt count and the audit
            // entries would be lost.
            await _uow.SaveChangesAsync(ct);

            throw locked
                ? new AppException(AppErrorKind.Locked, "auth.locked", $"Demasiados intentos. Usuario bloqueado {MinutesLeft(user, now)} minutos.")
                : AppException.Unauthorized("auth.invalid", "Usuario o PIN incorrecto.");
        }

        return await CompleteLoginAsync(user, request, now, ct);
    }

    /// <summary>
    /// Lo que pasa cuando el PIN o la huella son correctos: desde Internet el rol tiene que
    /// tener permiso, el equipo tiene que ser admitido y, si es tomapedidos, el usuario tiene
    /// que poder atender mesas. Reglas de negocio, no código del cliente.
    /// </summary>
    private async Task<SessionDto> CompleteLoginAsync(User user, PinLoginRequest request, DateTime now, CancellationToken ct)
    {
        // The role is fetched when the navigation property is not loaded. With neither, the login
        // is refused.
        var role = user.Role ?? await _roles.GetAsync(user.RoleId, ct)
            ?? throw AppException.Forbidden("auth.no_role", "El usuario no tiene un rol asignado.");

        // Desde Internet solo entra quien tiene ese permiso en su rol.
        if (_origin.IsRemote && !role.Has("remote.access"))
        {
            _audit.Add(new AuditEntry(now, "auth.login_failed", user.Id, null, request.Terminal, RemoteDetail("sin permiso para entrar desde Internet")));
            await _uow.SaveChangesAsync(ct);
            throw AppException.Forbidden("remote.no_permission", "Su usuario no tiene permiso para entrar desde Internet. Pida a un administrador el permiso «Entrar desde Internet».");
        }

        // A null id means no terminal record, and the order-taker check is then skipped.
        var terminalId = await _terminals.AdmitAsync(user, role, request, ct);
        if (terminalId is { } tid && await _terminals.IsOrderTakerAsync(tid, ct)
            && !role.Has("tables.operate"))
            throw AppException.Forbidden("terminal.order_taker_no_tables", "Este equipo es tomapedidos y su usuario no tiene el permiso «Atender mesas». Entre con un usuario de mesero o de supervisor.");

        // This is recorded only after the remote, terminal and order-taker checks pass.
        user.RegisterSuccessfulLogin(now);
        _audit.Add(new AuditEntry(now, "auth.login", user.Id, null, request.Terminal, RemoteDetail()));
        await _uow.SaveChangesAsync(ct);

        return await IssueSessionAsync(user, role, request.Terminal, terminalId, request.Platform, ct);
    }

    /// <summary>
    /// Refresh skips the throttle, the lock and the PIN. It re-checks the active flag, the role,
    /// remote access and the terminal against their current state.
    /// </summary>
    public async Task<SessionDto> RefreshAsync(Guid userId, Guid? terminalId, string? terminal, string platform, CancellationToken ct = default)
    {
        var user = await _users.GetAsync(userId, ct);
        if (user is null || !user.IsActive)
            throw AppException.Unauthorized("auth.revoked", "Su usuario fue desactivado. Pida ayuda a un administrador.");

        var role = user.Role ?? await _roles.GetAsync(user.RoleId, ct)
            ?? throw AppException.Unauthorized("auth.no_role", "El usuario no tiene un rol asignado.");

        // Acceso remoto: al renovar se mira el acceso presente de encargado y de rol — apagar o retirar enseguida, sin esperar que se venza el token.
        if (_origin.IsRemote && (!_remoteAccess.Enabled || !role.Has("remote.access")))
            throw AppException.Unauthorized("remote.revoked", "Ya no tiene acceso desde Internet. Pida ayuda a un administrador.");

        // Al renovar se vuelve a mirar que el equipo siga autorizado; sin equipo, solo
        // se renueva si no hace falta autorización.
        var stillTrusted = (terminalId is { } t) ? await _terminals.CanWorkAsync(t, ct) : !_terminals.ApprovalRequired;
        // With no terminal id, refresh is allowed only when terminals need no approval.
        if (!stillTrusted)
            throw AppException.Unauthorized("terminal.revoked", "Este equipo fue desautorizado. Pida a un administrador que lo autorice de nuevo en Configuración › Equipos autorizados.");

        return await IssueSessionAsync(user, role, terminal, terminalId, platform, ct);
    }

    // -------------------------------------------------------------- sesión

    private async Task<SessionDto> IssueSessionAsync(User user, Role role, string? terminal, Guid? terminalId, string? platform, CancellationToken ct)
    {
        var (token, expires) = _tokens.Issue(user, role, terminal, terminalId, _origin.IsRemote);
        // The order-taker flag is read again on every issue, refresh included, so a terminal
        // changed since login takes effect.
        var orderTaker = terminalId is { } t && await _terminals.IsOrderTakerAsync(t, ct);

        // Lo que el usuario realmente puede hacer: los permisos del rol, recortados por las
        // reglas del acceso remoto y por las del equipo tomapedidos.
        var permissions = RemoteAccessRules
            .Effective(role.Permissions.Select(p => p.Permission), _origin.IsRemote, _remoteAccess.AllowPos);
        // The sort gives the client a stable permission order.
        var effective = OrderTakerRules.Effective(permissions, orderTaker).Order().ToList();

        // The later limit is the token expiry plus SessionHours, at least 1 hour. Example:
        // SessionHours 0 gives expiry + 1 h.
        return new SessionDto(token, expires, user.Id, user.DisplayName, role.Name, effective,
            await InactivityMinutesAsync(platform, ct), role.MaxDiscountPercent, expires.AddHours(Math.Max(1, _opt.SessionHours)),
            OrderTaker: orderTaker, Country: await _reference.CountryInfoAsync(ct));
    }

    /// <summary>El negocio elige el tiempo para salir solo al dejar la caja sin tocar nada, uno para la app y otro para el navegador.</summary>
    private async Task<int> InactivityMinutesAsync(string? platform, CancellationToken ct)
    {
        var business = await _business.GetAsync(ct);
        // Without a business profile the app gets 0 and the browser gets 30.
        return IsNativeApp(platform) ? business?.AppInactivityMinutes ?? 0 : business?.BrowserInactivityMinutes ?? 30;
    }

    /// <summary>La caja de escritorio o la de celular —las dos nativas— no son una página de navegador.</summary>
    public static bool IsNativeApp(string? platform)
    {
        // A null platform becomes "" and counts as browser. The match is case-insensitive and by
        // substring.
        var p = (platform ?? "").ToLowerInvariant();
        return p.Contains("android") || p.Contains("winui") || p.Contains("windows");
    }

    /// <summary>
    /// This rounds up, so under a minute left shows 1, not 0. Example: 90 s left gives 2. It is
    /// only called once a lock has been found or just set.
    /// </summary>
    private static int MinutesLeft(User user, DateTime now) =>
        (int)Math.Ceiling((user.LockedUntilUtc!.Value - now).TotalMinutes);
}

/// <summary>
/// No más de N intentos por minuto sobre la misma cuenta. Con candado incremental el
/// encargado ve cómo suben los minutos; este tope evita que un script siga probando.
///
/// <para>El intento se cuenta <i>antes</i> de dejar pasar al verificador, y cada cuenta
/// admite un solo ingreso a la vez: el turno se suelta al terminar el ingreso.</para>
/// </summary>
public sealed class LoginAttemptThrottle
{
    /// <summary>Cada cuenta tiene su propio candado y la cola de sus intentos del último minuto.</summary>
    private sealed class Entry
    {
        /// <summary>
        /// This is a one-slot semaphore, so a waiting login awaits without blocking a thread.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>
        /// The queue is only touched while Gate is held, so it needs no lock of its own.
        /// </summary>
        public Queue<DateTime> Attempts { get; } = new();
    }

    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, Entry> _entries = new();

    /// <returns>El turno de la cuenta; al desecharlo se suelta el candado.</returns>
    public async Task<IDisposable> EnterAsync(Guid userId, DateTime nowUtc, int maxPerMinute, CancellationToken ct)
    {
        // Over 10,000 tracked keys, every count starts over.
        if (_entries.Count > 10_000) _entries.Clear();   // la memoria importa más que conservar la cuenta
        var entry = _entries.GetOrAdd(userId, _ => new Entry());

        // Un solo ingreso a la vez por cuenta.
        await entry.Gate.WaitAsync(ct);
        // WaitAsync is outside the try. If it is cancelled the gate was never taken, so there is
        // nothing to release.
        try
        {
            while (entry.Attempts.TryPeek(out var t) && t <= nowUtc.AddMinutes(-1)) entry.Attempts.Dequeue();
            // Entries a minute old or more were dropped above. Example: with a cap of 5 and 5 in
            // the last 60 s, the sixth is refused. A refused attempt is not queued, so repeating
            // it does not push the wait back. A cap of 0 or less turns counting off, but logins
            // still go one at a time.
            if (maxPerMinute > 0 && entry.Attempts.Count >= maxPerMinute)
                throw new AppException(AppErrorKind.TooManyRequests, "auth.too_many_attempts", "Demasiados intentos de ingreso. Espere un minuto.");
            // A successful login counts against the cap as well.
            entry.Attempts.Enqueue(nowUtc);
        }
        catch
        {
            // The gate is released here only on failure. On success, ownership passes to Turn.
            entry.Gate.Release();
            throw;
        }
        return new Turn(entry.Gate);
    }

    private sealed class Turn(SemaphoreSlim gate) : IDisposable
    {
        private int _released;
        /// <summary>
        /// The exchange makes a second Dispose a no-op. A second Release on a (1,1) semaphore would
        /// throw SemaphoreFullException.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release(); }
    }
}
