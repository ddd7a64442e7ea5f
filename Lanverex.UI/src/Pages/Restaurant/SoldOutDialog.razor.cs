/*
 * Dialog component that loads the restaurant menu when it initializes and lists every product
 * without variants as a switch that marks it sold out. Toggling a switch calls SetSoldOutAsync and
 * then reloads the whole menu, so the list always shows what the server returned. The search text
 * filters the list as the user types. API errors appear as snackbars, and the button closes the
 * dialog through the cascaded dialog instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>Hoy No Hay: marca/desmarca productos agotados con un toggle rápido.</summary>
public class SoldOutDialog : ComponentBase
{
    private const string SearchIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// Null until the first load succeeds; while null, the content shows a progress bar. If the
    /// first load fails, it stays null.
    /// </summary>
    private MenuDto? _menu;
    /// <summary>
    /// Null or whitespace means no filter.
    /// </summary>
    private string? _search;

    [CascadingParameter] private MudBlazor.IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    [Inject] private IRestaurantClient Rest { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        try { _menu = await Rest.GetMenuAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Error); }
    }

    /// <summary>
    /// The search text is trimmed and compared case-insensitively, so " pan " matches "Empanada".
    /// </summary>
    private bool Matches(MenuProductDto p) => string.IsNullOrWhiteSpace(_search) ||
                                              p.Name.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The menu is refetched instead of patched locally. If either call throws ApiException, _menu
    /// keeps its old data, and the switch renders the old SoldOut value again.
    /// </summary>
    private async Task SetAsync(MenuProductDto p, bool soldOut)
    {
        try
        {
            await Rest.SetSoldOutAsync(p.Id, soldOut);
            _menu = await Rest.GetMenuAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Warning); }
    }

    /// <summary>
    /// Sequence numbers are fixed per source position, and both fragments share one numbering:
    /// content uses 2–21 and actions use 22–28.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(22, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Placeholder", "Buscar producto");
        builder.AddComponentParameter(4, "Adornment", Adornment.Start);
        builder.AddComponentParameter(5, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(6, "Immediate", true);
        builder.AddComponentParameter(7, "Variant", Variant.Outlined);
        builder.AddComponentParameter(8, "Margin", Margin.Dense);
        builder.AddComponentParameter(9, "Clearable", true);
        builder.AddComponentParameter(10, "Class", "mb-2");
        builder.AddComponentParameter(11, "Value", _search);
        builder.AddComponentParameter(12, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _search = value));
        builder.CloseComponent();

        // Returning here leaves the search field visible while the menu loads.
        if (_menu is null)
        {
            builder.OpenComponent<MudProgressLinear>(13);
            builder.AddComponentParameter(14, "Indeterminate", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "style", "max-height:55vh;overflow:auto");

        // Products with variants are excluded. Sold-out items come first, then the rest sorted by
        // name, so a sold-out "Tarta" is listed before an available "Agua".
        var products = _menu.Products
            .Where(p => !p.HasVariants)
            .Where(Matches)
            .OrderByDescending(p => p.SoldOut)
            .ThenBy(p => p.Name);

        foreach (var product in products)
        {
            // Each switch callback captures its own product.
            var current = product;
            builder.OpenComponent<MudSwitch<bool>>(17);
            builder.AddComponentParameter(18, "Value", current.SoldOut);
            builder.AddComponentParameter(19, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, v => SetAsync(current, v)));
            builder.AddComponentParameter(20, "Color", Color.Error);
            // The marker makes sold-out items stand out beside the switch state.
            builder.AddComponentParameter(21, "Label", current.SoldOut ? current.Name + " · AGOTADO" : current.Name);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(23);
        builder.AddComponentParameter(24, "Variant", Variant.Filled);
        builder.AddComponentParameter(25, "Color", Color.Primary);
        // Closes the dialog without passing back a result.
        builder.AddComponentParameter(26, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(content => content.AddContent(28, "Listo")));
        builder.CloseComponent();
    }
}
