/*
 * A page, built by hand in BuildRenderTree, that runs the point of sale in table service on a
 * single device. On first render it subscribes to PosState changes, initializes that state,
 * switches it to tables mode and loads the waiter roster, and a skeleton shows until this
 * finishes. The header lets the user pick the active waiter with a PIN, transfer tables when there
 * are several waiters, and sign out. Sign-out clears the active waiter first. The body shows
 * DiningMode only if the session has the Restaurant module, and errors placed on State appear
 * through PosErrorHost.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Restaurant;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Pos;

/// <summary>Tomapedidos: el modo de atención a clientes del punto de venta en un equipo suelto.</summary>
[RequirePermission("tables.operate")]
[Layout(typeof(Layout.PosLayout))]
[Route("/tomapedidos")]
public class OrderTaker : ComponentBase, IDisposable
{
    [Inject] private MudBlazor.ISnackbar Snackbar { get; set; } = default!;
    [Inject] private MudBlazor.IDialogService Dialogs { get; set; } = default!;
    [Inject] private IWaitersClient WaitersApi { get; set; } = default!;
    [Inject] private Shared.SessionExit Exit { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private BrandState Brand { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    /// <summary>
    /// Stays null until the roster loads, and also if loading throws an ApiException. While it is
    /// null, the waiter actions return early and the header hides the waiter controls.
    /// </summary>
    private PosWaitersDto? _waiters;
    /// <summary>
    /// Set once first-render loading ends, even when loading the waiters failed. It switches the
    /// body from the skeleton to its real content.
    /// </summary>
    private bool _ready;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loading runs only once, after the first render, so the page first paints with _ready
        // false and shows the skeleton.
        if (!firstRender) return;
        // Subscribing before InitAsync means any Changed event raised during initialization
        // already triggers a re-render.
        State.Changed += OnStateChanged;
        await State.InitAsync();
        // el modo manda: en tomapedidos la pantalla es la de mesas, no el cobro de tiendas
        State.SetTablesMode(true);
        // An ApiException leaves _waiters null and puts its message on State.Error, where
        // PosErrorHost shows it. Other exceptions are not caught here.
        try { _waiters = await WaitersApi.GetPosWaitersAsync(); }
        catch (ApiException ex) { State.Error = ex.Message; }

        // Blazor does not re-render on its own after OnAfterRenderAsync completes, so the loaded
        // state is rendered explicitly.
        _ready = true;
        StateHasChanged();

        // con mesero por mesa y nadie elegido, se pide quién usa el equipo
        if (_waiters is { Mode: WaiterModeKind.Required } && _waiters.MyWaiterId == null && State.ActiveWaiter is null)
            await ChangeWaiterAsync();
    }

    /// <summary>El estado avisa cada que cambia.</summary>
    private void OnStateChanged() => _ = InvokeAsync(StateHasChanged);

    private async Task ChangeWaiterAsync()
    {
        // Guards both callers: the first-render prompt and the waiter chip.
        if (_waiters is null) return;
        // "None" is offered only in Optional mode, so in Required mode someone must be picked; the
        // PIN is asked for every time.
        var dialog = await Dialogs.ShowAsync<WaiterPickerDialog>("¿Quién usa este equipo?", new DialogParameters<WaiterPickerDialog>
        {
            { x => x.Waiters, _waiters.Waiters },
            { x => x.AllowNone, _waiters.Mode == WaiterModeKind.Optional },
            { x => x.RequirePin, true },
            { x => x.CurrentId, State.ActiveWaiter?.Id }
        }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dialog.Result;
        // If the dialog is cancelled or returns data of another type, the active waiter stays as
        // it was.
        if (result is { Canceled: false } && result.Data is WaiterPickerDialog.Picked pick)
            State.SetActiveWaiter(pick.Waiter, pick.Pin);
    }

    /// <summary>Pasa las cuentas abiertas y sus mesas de un mesero a otro.</summary>
    private async Task TransferAsync()
    {
        if (_waiters is null) return;
        var dialog = await Dialogs.ShowAsync<TransferWaiterDialog>("Traspasar mesas", new DialogParameters<TransferWaiterDialog>
        {
            { x => x.From, _waiters.Waiters },
            { x => x.To, _waiters.Waiters },
            { x => x.FromWaiterId, State.ActiveWaiter?.Id ?? _waiters.MyWaiterId }
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // Only a completed transfer is reported. For example, Orders = 1 gives "1 cuenta pasó a …"
        // and Orders = 3 gives "3 cuentas pasaron a …".
        if (result is { Canceled: false } && result.Data is TransferResultDto done)
            Snackbar.Add($"{done.Orders} {(done.Orders == 1 ? "cuenta pasó" : "cuentas pasaron")} a {done.ToWaiter}.", Severity.Success);
    }

    private async Task SignOutAsync()
    {
        // The active waiter and its PIN are cleared on State before the session exit runs.
        State.SetActiveWaiter(null, null);
        await Exit.SignOutAsync();
    }

    /// <summary>
    /// Removes the handler added on first render so the shared State no longer calls into this
    /// disposed component.
    /// </summary>
    public void Dispose() => State.Changed -= OnStateChanged;

    /// <summary>
    /// Sequence numbers are fixed per source position. Each branch keeps its own numbers so the
    /// render diff can match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Tomapedidos");
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\r\n\r\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pos");
        // The brand logo URL is made absolute and passed to the stylesheet as the --pos-watermark
        // custom property.
        builder.AddAttribute(5, "style", "--pos-watermark: url('" + Nav.ToAbsoluteUri(Brand.LogoUrl)?.ToString() + "')");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "pos-top");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "nx-brand");
        builder.OpenElement(10, "img");
        builder.AddAttribute(11, "class", Brand.LogoClass);
        builder.AddAttribute(12, "src", Brand.LogoUrl);
        builder.AddAttribute(13, "alt");
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n            ");
        builder.AddMarkupContent(15, "<span>Tomapedidos</span>");
        builder.CloseElement();

        // The waiter chip and transfer button appear only once the roster has loaded and its mode
        // is not Off.
        if (_waiters is { } waiters && waiters.Mode != WaiterModeKind.Off)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            // The chip gets the "warn" class when no waiter is chosen and "ok" once one is active.
            builder.AddAttribute(18, "class", "pos-chip " + (State.ActiveWaiter is null ? "warn" : "ok"));
            builder.AddAttribute(19, "title", "Mesero que está usando este equipo: toque para cambiarlo");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeWaiterAsync));
            builder.AddMarkupContent(21, "<span class=\"dot\"></span>");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "pos-chip-text");
            builder.AddContent(24, State.ActiveWaiter?.Name ?? "Elegir mesero");
            builder.CloseElement();
            builder.CloseElement();

            // A transfer needs another waiter to receive the tables, so a roster of one hides the
            // button.
            if (_waiters.Waiters.Count > 1)
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "type", "button");
                builder.AddAttribute(27, "class", "pos-top-btn");
                builder.AddAttribute(28, "title", "Pasar las cuentas abiertas y las mesas a otro mesero");
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TransferAsync));
                builder.AddContent(30, "Traspasar mesas");
                builder.CloseElement();
            }
        }

        builder.AddMarkupContent(31, "<span class=\"pos-spacer\"></span>\r\n        ");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "pos-user");
        // With no current session these null-conditional reads yield null, and the name stays
        // empty.
        builder.AddAttribute(34, "title", Session.Current?.DisplayName);
        builder.AddContent(35, Session.Current?.DisplayName);
        builder.CloseElement();
        builder.AddMarkupContent(36, "\r\n        ");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "pos-top-btn");
        builder.AddAttribute(40, "title", "Cerrar la sesión de " + Session.Current?.DisplayName);
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
        builder.AddContent(42, "Salir");
        builder.CloseElement();
        builder.CloseElement();

        // The skeleton shows until loading ends. Without the Restaurant module a fixed notice
        // replaces DiningMode.
        if (!_ready)
        {
            builder.OpenElement(43, "main");
            builder.AddAttribute(44, "class", "pos-body");
            builder.OpenElement(45, "section");
            builder.AddAttribute(46, "class", "pos-left");
            builder.OpenComponent<MudSkeleton>(47);
            builder.AddComponentParameter(48, "SkeletonType", SkeletonType.Rectangle);
            builder.AddComponentParameter(49, "Height", "360px");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!Session.HasModule("Restaurant"))
        {
            // Static markup, so it is added as a single frame with one sequence number.
            builder.AddMarkupContent(50, "<main class=\"pos-body\"><section class=\"pos-left\"><div class=\"pos-empty\"><div class=\"big\">Sin restaurante</div><div>La licencia de este negocio no incluye el módulo de restaurante.</div></div></section></main>");
        }
        else
        {
            builder.OpenComponent<DiningMode>(51);
            builder.CloseComponent();
        }

        // The errors the screen sets on State (loading the waiters, the tables' calls) show here, as on the till.
        builder.OpenComponent<PosErrorHost>(52);
        // It is placed after every body branch so that errors show in the loading state, the
        // no-module state and the dining state alike.
        builder.CloseComponent();

        builder.CloseElement();
    }
}
