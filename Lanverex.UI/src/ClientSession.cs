using Lanverex.Contracts;

namespace Lanverex.UI;

/// <summary>Where a host keeps the signed-in session between page loads. A null session clears it.</summary>
public interface ISessionPersistence
{
    Task SaveAsync(SessionDto? session);
    Task<SessionDto?> LoadAsync();
}

/// <summary>
/// The signed-in user of this circuit (or of the desktop window): who it is, what it may do, the
/// licensed modules, and the access token the API client sends.
/// </summary>
public sealed class ClientSession(IEnumerable<ISessionPersistence> persistence) : IAccessTokenProvider
{
    /// <summary>The host's store, the last one registered; none keeps the session in memory only.</summary>
    private readonly ISessionPersistence? _store = persistence.LastOrDefault();
    private bool _restored;
    private DateTime _lastActivityUtc = DateTime.UtcNow;
    private IReadOnlyList<string> _modules = [];

    public SessionDto? Current { get; private set; }
    public bool IsAuthenticated => Current is not null;
    /// <summary>Opened with a PIN this device remembers, without the server.</summary>
    public bool IsOffline { get; private set; }
    /// <summary>Why the last session ended, shown once on the login.</summary>
    public string? LogoutReason { get; private set; }
    public IReadOnlyList<string> Modules => _modules;

    /// <summary>Sign-in, sign-out, renewal or a change of modules.</summary>
    public event Action? Changed;
    /// <summary>The server refused the token: the session keeper renews it.</summary>
    public event Action? RenewalRequested;

    public string? AccessToken => IsOffline || string.IsNullOrEmpty(Current?.Token) ? null : Current.Token;
    public void OnUnauthorized() => RenewalRequested?.Invoke();

    public bool Has(string permission) => Current?.Permissions.Contains(permission) == true;
    public bool HasModule(string module) => _modules.Contains(module, StringComparer.OrdinalIgnoreCase);

    public void SetModules(IReadOnlyList<string>? modules)
    {
        _modules = modules ?? [];
        Changed?.Invoke();
    }

    /// <summary>Brings back the session the host kept, once per circuit.</summary>
    public async Task RestoreAsync()
    {
        if (_restored || Current is not null) return;
        _restored = true;
        if (_store is null) return;
        var saved = await _store.LoadAsync();
        if (saved is null || saved.ExpiresUtc <= DateTime.UtcNow) return;
        Start(saved, offline: false);
    }

    public void SignIn(SessionDto session)
    {
        Start(session, offline: false);
        _ = _store?.SaveAsync(session);
    }

    /// <summary>A session opened without the server: it is not kept and sends no token.</summary>
    public void SignInOffline(SessionDto session) => Start(session, offline: true);

    public void Renew(SessionDto session)
    {
        Current = session;
        _ = _store?.SaveAsync(session);
        Changed?.Invoke();
    }

    public void SignOut(string? reason = null)
    {
        Current = null;
        IsOffline = false;
        LogoutReason = reason;
        _modules = [];
        _ = _store?.SaveAsync(null);
        Changed?.Invoke();
    }

    /// <summary>Keyboard or pointer activity: the inactivity clock starts again.</summary>
    public void Touch() => _lastActivityUtc = DateTime.UtcNow;

    /// <summary>The user's idle limit has passed (a limit of 0 never closes the session).</summary>
    public bool IsInactive(DateTime nowUtc)
        => Current is { InactivityMinutes: > 0 } s && nowUtc - _lastActivityUtc >= TimeSpan.FromMinutes(s.InactivityMinutes);

    private void Start(SessionDto session, bool offline)
    {
        Current = session;
        IsOffline = offline;
        LogoutReason = null;
        _lastActivityUtc = DateTime.UtcNow;
        CountryFormat.Use(session.Country);
        Changed?.Invoke();
    }
}
