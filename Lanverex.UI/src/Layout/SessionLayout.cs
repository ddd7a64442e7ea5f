using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Layout;

/// <summary>
/// What the signed-in layouts share: the session is restored after the first render, its licensed
/// modules are fetched when it brings none, and without a session the user goes back to the start.
/// </summary>
public abstract class SessionLayout : LayoutComponentBase, IDisposable
{
    [Inject] protected ClientSession Session { get; set; } = null!;
    [Inject] private ILicenseClient LicenseApi { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private LicenseNotifier License { get; set; } = null!;
    protected bool RestoreDone { get; private set; }

    protected override void OnInitialized()
    {
        Session.Changed += OnSessionChanged;
        License.Changed += OnLicenseChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Session.RestoreAsync();
            RestoreDone = true;
            if (Session.IsAuthenticated && Session.Modules.Count == 0 && !Session.IsOffline)
            {
                try { Session.SetModules((await LicenseApi.GetLicenseAsync()).Modules); }
                catch (ApiException) { /* sin módulos: se sigue con la sesión */ }
            }
        }
        if (RestoreDone && !Session.IsAuthenticated)
            Nav.NavigateTo("", replace: true);
        else if (RestoreDone && firstRender)
            StateHasChanged();
    }

    private void OnSessionChanged() => _ = InvokeAsync(() =>
    {
        if (!Session.IsAuthenticated) Nav.NavigateTo("login", replace: true);
        StateHasChanged();
    });

    // A new license brings its modules at once; a null status leaves the ones the session has.
    private void OnLicenseChanged(LicenseStatusDto? status)
    {
        if (status is not null) Session.SetModules(status.Modules);
    }

    public void Dispose()
    {
        Session.Changed -= OnSessionChanged;
        License.Changed -= OnLicenseChanged;
    }
}
