/*
 * Loads the users who can log in, then signs a cashier in by PIN or fingerprint through the auth
 * client, and installs the returned session only if it grants "sales.create". Both paths end in
 * EnterAsync, which signs the session in, closes the POS state and reinitializes it. ApiException
 * messages from loading or PIN sign-in go to _error.
 */
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Pos;

public partial class SwitchCashierPanel : ComponentBase
{
    [Inject] private OfflineSync Sync { get; set; } = null!;
    [Inject] private IUiPreferenceStore Preferences { get; set; } = null!;
    [Inject] private ITerminalInfo Terminal { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IAuthClient Auth { get; set; } = null!;
    [Inject] private PosState State { get; set; } = null!;

    private IReadOnlyList<LoginUserDto> _users = Array.Empty<LoginUserDto>();
    private LoginUserDto? _selected;
    private PinPad? _pad;
    private string? _error;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _users = await Auth.GetLoginUsersAsync();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    /// <summary>
    /// True when at least one user logs in by something other than PIN. An empty list gives false.
    /// </summary>
    private bool UsesFingerprint =>
        _users.Any(u => u.LoginMethod != UserLoginMethod.Pin);

    private async Task SignInAsync(string pin)
    {
        // A PIN typed before a user is chosen is ignored.
        if (_selected is null)
            return;

        _busy = true;
        _error = null;

        try
        {
            var session = await Auth.LoginWithPinAsync(new PinLoginRequest(
                _selected.Id,
                pin,
                Terminal.TerminalName,
                Terminal.Platform,
                await DeviceIdAsync(),
                Terminal.OrderTaker));

            // Runs before the permission check, so a user whom EnterAsync turns away is still
            // remembered.
            await Sync.RememberCashierAsync(session, pin);

            // A refused session clears the pad so another PIN can be entered.
            if (!await EnterAsync(session))
                _pad?.Reset();
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            _pad?.Reset();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task FingerprintSignInAsync(FingerImageDto image)
    {
        _error = null;

        // El lector está en modo identificar: el dedo, por sí solo, elige al usuario.
        var session = await Auth.LoginWithFingerprintAsync(new FingerprintLoginRequest(
            image,
            Terminal.TerminalName,
            Terminal.Platform,
            await DeviceIdAsync(),
            Terminal.OrderTaker));

        // Eligió a quien ya atiende la caja: nada por cambiar.
        if (session.UserId == Session.Current?.UserId)
        {
            // The same cashier was identified, so the panel closes without signing in again.
            State.Close();
            return;
        }

        await EnterAsync(session);
    }

    /// <summary>
    /// A null stored "device-id" falls back to the terminal name.
    /// </summary>
    private async Task<string> DeviceIdAsync() =>
        await Preferences.GetAsync("device-id") ?? Terminal.TerminalName;

    /// <summary>Entra como ese usuario, si puede vender.</summary>
    private async Task<bool> EnterAsync(SessionDto session)
    {
        if (!session.Permissions.Contains("sales.create"))
        {
            _error = $"{session.DisplayName} no tiene permiso para vender.";
            // Requests a re-render so the refusal message appears.
            StateHasChanged();
            return false;
        }

        Session.SignIn(session);
        State.Close();

        // Runs after the session is replaced, so the state loads for the new cashier.
        await State.InitAsync();
        return true;
    }
}
