/*
 * Dialog for changing the unit price of one order line, starting from the line's current price. On
 * save it first asks SupervisorPrompt to approve the permission that matches the direction of the
 * change. It then sends the new price, with the returned supervisor id, to the restaurant client
 * and closes the dialog with the updated order. The render tree is built by hand: a summary of the
 * line, a numeric field and a list-price picker that both write _price, a line total when the
 * quantity is not one, and an error notice fed by _error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>Cambiar el precio unitario de la línea. Subir el precio exige
/// <c>sales.price-raise</c>; bajarlo, <c>sales.price-change</c>.</summary>
public class ItemPriceDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host; used to close with the saved order or to cancel.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    [Inject] private IRestaurantClient Rest { get; set; } = default!;

    /// <summary>
    /// Must be set before initialization, because OnInitialized reads its UnitPrice.
    /// </summary>
    [Parameter, EditorRequired] public OrderItemDto Item { get; set; } = default!;
    [Parameter] public Guid OrderId { get; set; }

    private decimal _price;
    private string? _error;
    private bool _busy;

    /// <summary>
    /// Starting at the current price keeps the save button disabled until the user picks a
    /// different value.
    /// </summary>
    protected override void OnInitialized() => _price = Item.UnitPrice;

    private async Task SaveAsync()
    {
        // Negative input sets an inline error and returns before any supervisor prompt.
        if (_price < 0) { _error = "El precio no puede ser negativo."; return; }
        // A lower price asks for sales.price-change. An equal price never gets here, because the
        // save button is disabled for it.
        bool raise = _price > Item.UnitPrice;
        var (ok, supervisorId) = await Supervisor.EnsureAsync(
            raise ? "sales.price-raise" : "sales.price-change",
            $"{(raise ? "Subir" : "Bajar")} el precio de {Item.Name} a {PosState.Money(_price)}");
        // A refused or cancelled approval returns quietly, leaving _error and _busy as they were.
        if (!ok) return;

        // _busy is set only after approval, so the button is locked just for the API call and is
        // released in finally even when the call throws.
        _busy = true; _error = null;
        try
        {
            // On success the dialog closes with the order returned by the server. An ApiException
            // keeps the dialog open and shows its message; other exceptions propagate.
            var order = await Rest.SetItemPriceAsync(OrderId, Item.Id, new ItemPriceRequest(_price, supervisorId));
            MudDialog.Close(DialogResult.Ok(order));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", new RenderFragment(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.body2);
            content.AddComponentParameter(4, "Class", "nx-text-muted mb-3");
            content.AddAttribute(5, "ChildContent", new RenderFragment(text =>
            {
                // Renders like "2 × price · modifiers". The modifier part is left out when
                // Modifiers is null.
                text.AddContent(6, RestaurantUi.Qty(Item.Quantity));
                text.AddMarkupContent(7, " × ");
                text.AddContent(8, PosState.Money(Item.UnitPrice));
                text.AddContent(9, Item.Modifiers == null ? "" : " · " + Item.Modifiers);
            }));
            content.CloseComponent();
            content.AddMarkupContent(10, "\r\n        ");

            content.OpenComponent<MudNumericField<decimal>>(11);
            content.AddComponentParameter(12, "Variant", Variant.Outlined);
            content.AddComponentParameter(13, "Margin", Margin.Dense);
            content.AddComponentParameter(14, "Class", "nx-amount");
            content.AddComponentParameter(15, "Label", "Nuevo precio unitario (con impuestos)");
            content.AddComponentParameter(16, "Min", 0m);
            content.AddComponentParameter(17, "Format", "N0");
            content.AddComponentParameter(18, "AutoFocus", true);
            content.AddComponentParameter(19, "Immediate", true);
            content.AddComponentParameter(20, "HideSpinButtons", true);
            content.AddComponentParameter(21, "Required", true);
            // Immediate makes ValueChanged fire on each keystroke, so the button state and the
            // line total re-render as the user types.
            content.AddComponentParameter(22, "Value", _price);
            content.AddComponentParameter(23, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => _price = value));
            content.CloseComponent();
            content.AddMarkupContent(24, "\r\n        ");

            content.OpenComponent<PosListPrices>(25);
            content.AddComponentParameter(26, "Load",
                new Func<Task<IReadOnlyList<ListPriceDto>>>(() => Rest.GetItemListPricesAsync(OrderId, Item.Id)));
            // Passing the current price lets the picker mark a matching list price. OnPick writes
            // _price just as typing does.
            content.AddComponentParameter(27, "Selected", new decimal?(_price));
            content.AddComponentParameter(28, "OnPick",
                EventCallback.Factory.Create<decimal>(this, p => _price = p));
            content.CloseComponent();

            // Example of the total shown for other quantities: a price of 1500 and a quantity of
            // 2.5 show 3750, rounded to two decimals.
            if (Item.Quantity != 1m)
            {
                content.OpenComponent<MudText>(29);
                content.AddComponentParameter(30, "Typo", Typo.body2);
                content.AddComponentParameter(31, "Class", "mt-2");
                content.AddAttribute(32, "ChildContent", new RenderFragment(text =>
                {
                    text.AddMarkupContent(33, "Total de la línea: ");
                    text.OpenElement(34, "b");
                    text.AddContent(35, PosState.Money(Math.Round(_price * Item.Quantity, 2)));
                    text.CloseElement();
                }));
                content.CloseComponent();
            }

            content.OpenComponent<ErrorNotice>(36);
            content.AddComponentParameter(37, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(38, "DialogActions", new RenderFragment(actions =>
        {
            actions.OpenComponent<MudButton>(39);
            actions.AddComponentParameter(40, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(41, "ChildContent", new RenderFragment(text => text.AddContent(42, "Cerrar")));
            actions.CloseComponent();
            actions.AddMarkupContent(43, "\r\n        ");

            actions.OpenComponent<MudButton>(44);
            actions.AddComponentParameter(45, "Variant", Variant.Filled);
            actions.AddComponentParameter(46, "Color", Color.Primary);
            // The button is disabled while a save is running, and also while the entered price
            // equals the original.
            actions.AddComponentParameter(47, "Disabled", _busy || _price == Item.UnitPrice);
            actions.AddComponentParameter(48, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(49, "ChildContent", new RenderFragment(text => text.AddContent(50, "Cambiar precio")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
