using Lanverex.Contracts;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Shared;

/// <summary>
/// The one way to leave the app (ADMIN-SESSION-EXIT). Logout persists a separate
/// session per (device, user), so signing out must drop that pairing on the server.
/// Ending a session locally is <see cref="ClientSession.SignOut(string?)"/>.
/// </summary>
public sealed class SessionExit
{
    private readonly ClientSession _session;
    private readonly IAuthClient _auth;
    private readonly ITerminalInfo _terminal;
    private readonly IUiPreferenceStore _preferences;
    /// <summary>
    /// Cached after the first call, so one instance always reports the same id.
    /// </summary>
    private string? _deviceId;

    public SessionExit(ClientSession session, IAuthClient auth, ITerminalInfo terminal, IUiPreferenceStore preferences)
    {
        _session = session;
        _auth = auth;
        _terminal = terminal;
        _preferences = preferences;
    }

    /// <summary>This device's stable id, created and stored on first use.</summary>
    public async Task<string> DeviceIdAsync()
    {
        if (_deviceId is not null)
        {
            return _deviceId;
        }
        try
        {
            var id = await _preferences.GetAsync("device-id");
            // A missing or empty stored value is replaced by a new 32-hex-digit id, which is then
            // stored.
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                await _preferences.SetAsync("device-id", id);
            }
            return _deviceId = id;
        }
        catch (InvalidOperationException)
        {
            // When the store throws InvalidOperationException, the id is generated but not stored.
            // It lasts only as long as this instance.
            return _deviceId = Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>Ends the session locally and, when connected, on the server.</summary>
    public async Task SignOutAsync(string? reason = null)
    {
        // Server logout is attempted only while signed in and online. Offline sign-outs stay
        // local.
        if (_session.IsAuthenticated && !_session.IsOffline)
        {
            try
            {
                // The device id pairs with the user to identify the server-side session being
                // dropped.
                await _auth.LogoutAsync(new LogoutRequest(_terminal.TerminalName, _terminal.Platform, await DeviceIdAsync()));
            }
            catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // The local sign-out below still runs; the server session is a bonus.
            }
        }
        // Runs after any of the caught failures, so the listed network or server errors never keep
        // the user signed in locally.
        _session.SignOut(reason);
    }
}
