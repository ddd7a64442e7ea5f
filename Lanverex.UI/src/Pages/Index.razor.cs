/*
 * Picks the first page for the user and shows a recovery screen when the server does not answer.
 * On first render the session is restored, then RouteAsync checks the stored endpoint, asks the
 * server for its setup status and info, and navigates. An unreachable server gets one recovery
 * attempt before its error is kept. The kept error switches the render to a panel with retry,
 * change-server and, when a local server can be managed, a port repair form whose RepairAsync
 * reconfigures it and routes again. BuildRenderTree chooses among a repair spinner, that error
 * panel and a connecting spinner using the private fields below.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages;

// Entry point. Resolves where the user should go:
//   • no server address chosen yet          → choose one
//   • server unreachable                    → say so, recover, or point elsewhere
//   • not configured                        → setup
//   • configured, not signed in             → login
//   • signed in                             → home
[Microsoft.AspNetCore.Components.Layout(typeof(global::Lanverex.UI.Layout.BlankLayout))]
[Route("/")]
public class Index : ComponentBase
{
    /// <summary>
    /// Used twice: RouteAsync passes it the server info it reads, and RecoverAsync asks it to find
    /// a reachable server.
    /// </summary>
    [Inject] private Shared.ServerConnection Connection { get; set; } = default!;
    [Inject] private global::Lanverex.Contracts.ISystemClient SystemApi { get; set; } = default!;
    [Inject] private BrandState Brand { get; set; } = default!;
    [Inject] private global::Lanverex.Contracts.ILocalServerSetup LocalServer { get; set; } = default!;

    /// <summary>
    /// A non-null value switches the render to the error panel; RouteAsync clears it at the start
    /// of every pass.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Shown only inside the repair section, and cleared once a repair attempt passes port
    /// validation.
    /// </summary>
    private string? _repairError;
    /// <summary>
    /// While true, BuildRenderTree shows only the repair spinner, ahead of any error.
    /// </summary>
    private bool _repairing;

    private int _port = 5080;

    /// <summary>
    /// _recoverTried is set once and never reset, so recovery runs at most once per page instance,
    /// including across Retry clicks. _unreachable is passed to the offline sale offer.
    /// </summary>
    private bool _recoverTried, _unreachable;

    /// <summary>
    /// The session is restored before routing so that Session.IsAuthenticated holds the stored
    /// sign-in when home or login is chosen. Later renders do nothing here.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        await Session.RestoreAsync();
        await RouteAsync();
    }

    private async Task RouteAsync()
    {
        _error = null;
        // With no base address no API call can be made, so the user goes straight to choosing a
        // server.
        if (Endpoint.BaseAddress is null)
        {
            Nav.NavigateTo("connect", replace: true);
            return;
        }

        try
        {
            // A failure here falls through to the outer catch and ends in the error panel.
            var setup = await Setup.GetStatusAsync();
            // A failure to read or adopt the server info is swallowed, so a server that answered
            // the setup call is still routed. Only ApiException is caught.
            try
            {
                var info = await SystemApi.GetServerInfoAsync();
                await Connection.AdoptAsync(info);
            }
            catch (ApiException)
            {
            }
            // Setup comes before sign-in: an unconfigured server always goes to setup, whatever
            // the session. Replacing the history entry keeps this page out of back navigation.
            Nav.NavigateTo(!setup.IsConfigured ? "setup"
                : Session.IsAuthenticated ? "home" : "login", replace: true);
        }
        catch (ApiException ex)
        {
            // Nothing answered. When the server could not be reached, look once for the
            // one that was running before showing the error.
            if (ex.Code is "client.unreachable" or "client.timeout"
                && !_recoverTried && await RecoverAsync())
            {
                // This recursion happens at most once, because RecoverAsync sets _recoverTried
                // before recovering. If the second pass fails again, the guard skips recovery and
                // the error is shown.
                await RouteAsync();
                return;
            }

            // Any other ApiException code also shows the panel, but with _unreachable false.
            _error = ex.Message;
            _unreachable = ex.Code is "client.unreachable" or "client.timeout";
            // Only a loopback address prefills the port, because the repair form reconfigures this
            // machine's server.
            if (Endpoint.BaseAddress is { IsLoopback: true } localAddress)
                _port = localAddress.Port;  // the server we just failed to find
            // OnAfterRenderAsync does not render again by itself, so the error would stay hidden
            // without this call.
            StateHasChanged();
        }
    }

    private async Task<bool> RecoverAsync()
    {
        // The flag is set before the await, so a failed recovery still counts as tried.
        _recoverTried = true;
        return await Connection.TryRecoverAsync();
    }

    private async Task ChangeServerAsync()
    {
        // A null dialog result, such as a cancel, leaves the error panel as it is. Any other
        // result routes again.
        if (await global::Lanverex.UI.Shared.ConnectionDialog.ShowAsync(Dialogs) is not null)
            await RouteAsync();
    }

    [Inject] private MudBlazor.IDialogService Dialogs { get; set; } = default!;

    // Reconfigures this machine's server on the chosen port. Windows may ask for
    // administrator permission.
    private async Task RepairAsync()
    {
        // Same range as the port field's Min and Max. For example, 80 is rejected here, while 5081
        // goes on to reconfiguration.
        if (_port is < 1024 or > 65535)
        {
            _repairError = "Escriba un puerto entre 1024 y 65535.";
            return;
        }

        _repairError = null;
        _repairing = true;
        // Renders the spinner before the long reconfiguration await, which may wait on a Windows
        // permission prompt.
        StateHasChanged();

        var result = await LocalServer.ReconfigureAsync(_port);
        // Reset before the result is checked, so a failure returns to the error panel with the
        // warning shown.
        _repairing = false;
        if (!result.Succeeded || result.Address is null)
        {
            _repairError = result.Error ?? "No se pudo configurar el servidor.";
            StateHasChanged();
            return;
        }

        // On success the returned address becomes the endpoint, brand data is reloaded, and
        // RouteAsync runs against the new server.
        Endpoint.Set(result.Address);
        await Brand.ReloadAsync();
        await RouteAsync();
    }
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private global::Lanverex.Contracts.ISetupClient Setup { get; set; } = default!;
    [Inject] private global::Lanverex.Contracts.IServerEndpoint Endpoint { get; set; } = default!;

    /// <summary>
    /// The three views are exclusive, checked in this order: repairing, error, then connecting.
    /// Each branch uses its own fixed range of sequence numbers (0–14, 20–92, 100–107), so Blazor's
    /// diff never matches frames across views.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_repairing)
        {
            builder.OpenComponent<MudStack>(0);
            builder.AddComponentParameter(1, "AlignItems", AlignItems.Center);
            builder.AddComponentParameter(2, "Spacing", 2);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudProgressCircular>(4);
                stack.AddComponentParameter(5, "Indeterminate", true);
                stack.CloseComponent();

                stack.OpenComponent<MudText>(6);
                stack.AddComponentParameter(7, "Typo", Typo.h6);
                stack.AddComponentParameter(8, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(9, "Preparando el programa…")));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(10);
                stack.AddComponentParameter(11, "Class", "nx-muted");
                stack.AddComponentParameter(12, "Align", Align.Center);
                stack.AddComponentParameter(13, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(14, "Acepte el permiso de administrador si Windows lo pide. Puede tardar un par de minutos.")));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        if (_error is not null)
        {
            builder.OpenComponent<MudAlert>(20);
            builder.AddComponentParameter(21, "Severity", Severity.Error);
            builder.AddComponentParameter(22, "Class", "mb-4");
            builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(alert =>
                alert.AddContent(24, _error)));
            builder.CloseComponent();

            // ChangeServer is passed false, and this page renders its own change-server button
            // below.
            builder.OpenComponent<global::Lanverex.UI.Pos.OfflineSaleOffer>(25);
            builder.AddComponentParameter(26, "Unreachable", _unreachable);
            builder.AddComponentParameter(27, "ChangeServer", false);
            builder.AddComponentParameter(28, "Class", "mb-4");
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(30);
            builder.AddComponentParameter(31, "Row", true);
            builder.AddComponentParameter(32, "Justify", Justify.Center);
            builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(34);
                buttons.AddComponentParameter(35, "Variant", Variant.Filled);
                buttons.AddComponentParameter(36, "Color", Color.Primary);
                buttons.AddComponentParameter(37, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, RouteAsync));
                buttons.AddComponentParameter(38, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(39, "Reintentar")));
                buttons.CloseComponent();

                // The change-server button appears only when the endpoint reports it can be
                // changed.
                if (Endpoint.IsConfigurable)
                {
                    buttons.OpenComponent<MudButton>(40);
                    buttons.AddComponentParameter(41, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, ChangeServerAsync));
                    buttons.AddComponentParameter(42, "ChildContent", (RenderFragment)(label =>
                        label.AddContent(43, "Cambiar servidor")));
                    buttons.CloseComponent();
                }
            }));
            builder.CloseComponent();

            // The repair section is rendered only when this machine offers local server setup.
            if (LocalServer.IsAvailable)
            {
                builder.OpenComponent<MudDivider>(50);
                builder.AddComponentParameter(51, "Class", "my-6");
                builder.CloseComponent();

                builder.OpenComponent<MudText>(52);
                builder.AddComponentParameter(53, "Typo", Typo.subtitle1);
                builder.AddComponentParameter(54, "Class", "mb-1");
                builder.AddComponentParameter(55, "ChildContent", (RenderFragment)(title =>
                    title.AddMarkupContent(56, "<b>Reparar el servidor de este equipo</b>")));
                builder.CloseComponent();

                builder.OpenComponent<MudText>(57);
                builder.AddComponentParameter(58, "Typo", Typo.body2);
                builder.AddComponentParameter(59, "Class", "nx-muted mb-4");
                builder.AddComponentParameter(60, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(61, "Si la instalación no terminó bien o el puerto está ocupado por otro programa, ");
                    // The application name comes from BrandState, which RepairAsync reloads after
                    // a successful repair.
                    text.AddContent(62, Brand.AppName);
                    text.AddContent(63, " puede volver a configurar el servidor. Los datos del negocio se conservan.");
                }));
                builder.CloseComponent();

                if (_repairError is not null)
                {
                    builder.OpenComponent<MudAlert>(64);
                    builder.AddComponentParameter(65, "Severity", Severity.Warning);
                    builder.AddComponentParameter(66, "Dense", true);
                    builder.AddComponentParameter(67, "Class", "mb-3");
                    builder.AddComponentParameter(68, "ChildContent", (RenderFragment)(alert =>
                        alert.AddContent(69, _repairError)));
                    builder.CloseComponent();
                }

                builder.OpenComponent<MudStack>(70);
                builder.AddComponentParameter(71, "Row", true);
                builder.AddComponentParameter(72, "AlignItems", AlignItems.End);
                builder.AddComponentParameter(73, "Spacing", 3);
                builder.AddComponentParameter(74, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudNumericField<int>>(75);
                    row.AddComponentParameter(76, "Label", "Puerto del programa");
                    row.AddComponentParameter(77, "Min", 1024);
                    row.AddComponentParameter(78, "Max", 65535);
                    row.AddComponentParameter(79, "HideSpinButtons", true);
                    row.AddComponentParameter(80, "Variant", Variant.Outlined);
                    row.AddComponentParameter(81, "Margin", Margin.Dense);
                    row.AddComponentParameter(82, "Style", "max-width: 180px");
                    row.AddAttribute(83, "title", "Pruebe con otro, por ejemplo 5081");
                    // Value and ValueChanged form a manual two-way binding. The callback stores
                    // the typed port, and the EventCallback rerenders the component.
                    row.AddComponentParameter(84, "Value", _port);
                    row.AddComponentParameter(85, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, value => { _port = value; }));
                    row.CloseComponent();

                    row.OpenComponent<MudButton>(86);
                    row.AddComponentParameter(87, "Variant", Variant.Outlined);
                    row.AddComponentParameter(88, "Color", Color.Primary);
                    row.AddComponentParameter(89, "StartIcon", "<path clip-rule=\"evenodd\" d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M22.7 19l-9.1-9.1c.9-2.3.4-5-1.5-6.9-2-2-5-2.4-7.4-1.3L9 6 6 9 1.6 4.7C.4 7.1.9 10.1 2.9 12.1c1.9 1.9 4.6 2.4 6.9 1.5l9.1 9.1c.4.4 1 .4 1.4 0l2.3-2.3c.5-.4.5-1.1.1-1.4z\"/>");
                    // RepairAsync reads _port as last stored by the ValueChanged callback above.
                    row.AddComponentParameter(90, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, RepairAsync));
                    row.AddComponentParameter(91, "ChildContent", (RenderFragment)(label =>
                        label.AddContent(92, "Reparar servidor")));
                    row.CloseComponent();
                }));
                builder.CloseComponent();
            }
            return;
        }

        // Shown while routing is still in progress, and whenever no error is set and no repair is
        // running.
        builder.OpenComponent<MudStack>(100);
        builder.AddComponentParameter(101, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(102, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudProgressCircular>(103);
            stack.AddComponentParameter(104, "Indeterminate", true);
            stack.CloseComponent();

            stack.OpenComponent<MudText>(105);
            stack.AddComponentParameter(106, "ChildContent", (RenderFragment)(text =>
                text.AddContent(107, "Conectando…")));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
