using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Lanverex.UI.Shared;

/// <summary>
/// Muestra la página solo si el usuario tiene alguno de los permisos que pide,
/// y si no, un aviso en lugar de la página.
/// </summary>
public class PermissionGate : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;

    [Parameter, EditorRequired] public RouteData RouteData { get; set; } = default!;
    [Parameter] public Type? DefaultLayout { get; set; }

    /// <summary>El usuario cumple los permisos que pide la página.</summary>
    private bool Allowed =>
        RouteData.PageType.GetCustomAttribute<RequirePermissionAttribute>() is not { } gate
        || !Session.IsAuthenticated
        || gate.AnyOf.Any(Session.Has);

    /// <inheritdoc />
    protected override void OnInitialized() => Session.Changed += OnSessionChanged;

    /// <inheritdoc />
    protected override void OnParametersSet() => RedirectOrderTaker();

    /// <summary>
    /// Condición para llevar al tomador de pedidos a su única pantalla. Vale también
    /// para la raíz, <c>/</c>.
    /// </summary>
    private bool OrderTakerElsewhere =>
        Session.Current?.OrderTaker == true
        && Session.IsAuthenticated
        && !IsOrderTakerPage
        && (RouteData.PageType.GetCustomAttribute<RequirePermissionAttribute>() is not null
            || RouteData.PageType == typeof(Pages.Home));

    /// <summary>The order taker's screen.</summary>
    private bool IsOrderTakerPage => RouteData.PageType == typeof(Pages.Pos.OrderTaker);

    /// <summary>Lleva al tomador de pedidos a su pantalla si está en otra.</summary>
    private void RedirectOrderTaker()
    {
        // replace: true keeps the previous page out of history, so Back does not return to it.
        if (OrderTakerElsewhere)
            Nav.NavigateTo("tomapedidos", forceLoad: false, replace: true);
    }

    /// <summary>Cambios de la sesión: se vuelve a evaluar la guarda y se repinta.</summary>
    private void OnSessionChanged() => InvokeAsync(() =>
    {
        // Un tomador de pedidos debe quedarse en su única pantalla.
        RedirectOrderTaker();
        // Runs inside InvokeAsync because Changed may be raised outside the renderer's context.
        StateHasChanged();
    });

    /// <inheritdoc />
    public void Dispose() => Session.Changed -= OnSessionChanged;

    /// <inheritdoc />
    /// <remarks>
    /// El tomador de pedidos solo alcanza su pantalla: aunque aterrizara en <c>/</c>
    /// se le lleva allí.
    /// </remarks>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page's own layout is used if it has one. Otherwise DefaultLayout applies.
        var layout = RouteData.PageType.GetCustomAttribute<LayoutAttribute>()?.LayoutType ?? DefaultLayout;

        // While the redirect is pending, only the layout is drawn, so the other page never
        // renders.
        if (OrderTakerElsewhere)
        {
            builder.OpenComponent<LayoutView>(0);
            builder.AddComponentParameter(1, nameof(LayoutView.Layout), layout);
            builder.CloseComponent();
            return;
        }

        // Pages without RequirePermission always pass. Unauthenticated users also pass here.
        // Otherwise, holding any one listed permission is enough.
        if (Allowed)
        {
            builder.OpenComponent<KeyedRouteView>(2);
            builder.AddComponentParameter(3, nameof(KeyedRouteView.RouteData), RouteData);
            builder.AddComponentParameter(4, nameof(KeyedRouteView.DefaultLayout), DefaultLayout);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<LayoutView>(5);
        builder.AddComponentParameter(6, nameof(LayoutView.Layout), layout);
        builder.AddAttribute(7, nameof(LayoutView.ChildContent),
            (RenderFragment)(b =>
            {
                b.OpenComponent<NoPermission>(8);
                b.CloseComponent();
            }));
        builder.CloseComponent();
    }
}
