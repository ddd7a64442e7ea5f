using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Layout;

// Layout de la vista cocina: limite de error, banner y watcher de sesión.
// Si la sesión no trae módulos, se piden al servidor tras restaurarla.
public partial class KitchenLayout : IDisposable
{
    [Inject] private ILicenseClient LicenseApi { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    private bool _restoreDone;

    protected override void OnInitialized()
    {
        Session.Changed += OnSessionChanged;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await Session.RestoreAsync();
            _restoreDone = true;
            if (Session.IsAuthenticated && Session.Modules.Count == 0)
            {
                try { Session.SetModules((await LicenseApi.GetLicenseAsync()).Modules); }
                catch (ApiException) { /* sin módulos: se sigue con la sesión */ }
            }
        }
        // The flag keeps the render before restore from redirecting, since the session is still
        // empty then.
        if (_restoreDone && !Session.IsAuthenticated)
            Nav.NavigateTo("", replace: true);
        else if (_restoreDone && firstRender)
            StateHasChanged();
    }

    private void OnSessionChanged()
    {
        // Changed may fire outside the renderer's context, so navigation and re-render are
        // marshalled through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            if (!Session.IsAuthenticated) Nav.NavigateTo("login", replace: true);
            StateHasChanged();
        });
    }

    public void Dispose() => Session.Changed -= OnSessionChanged;
}
