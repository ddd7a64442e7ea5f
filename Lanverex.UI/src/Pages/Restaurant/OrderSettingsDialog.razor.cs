/*
 * Edits an open restaurant order in a Blazor dialog: guest count, notes, whether courses are sent
 * in stages, the assigned waiter and, when the order has delivery data, phone, address, reference
 * and promised time. OnInitializedAsync copies the order into private fields and loads the
 * point-of-sale waiter list. The hand-built render tree binds each input to those fields through
 * ValueChanged callbacks. SaveAsync asks for supervisor approval when the waiter changed, then
 * updates the order, then updates the delivery data. It closes the dialog with the last order
 * returned, or shows the API error and stays open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

public class OrderSettingsDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host; SaveAsync closes through it with the updated order, and the
    /// Cancel button cancels through it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Never written by this component, so its values stay the baseline: SaveAsync compares _waiter
    /// with Order.WaiterId to detect a waiter change, and both update calls use Order.Id.
    /// </summary>
    [Parameter, EditorRequired] public DiningOrderDto Order { get; set; } = null!;

    /// <summary>
    /// Working copies of the order fields, filled once in OnInitializedAsync and changed only by
    /// the input callbacks until SaveAsync sends them.
    /// </summary>
    private int _guests;
    private string _notes = "";
    /// <summary>
    /// Passed to ErrorNotice; null until a save fails. A successful save closes the dialog, so it
    /// is never cleared.
    /// </summary>
    private string? _error;
    private bool _stagger;
    private Guid _waiter;
    // Los datos de entrega de un pedido para llevar o a domicilio.
    private string? _phone, _address, _reference;
    /// <summary>
    /// Holds only a local time of day; SaveAsync rebuilds the full timestamp from it.
    /// </summary>
    private TimeSpan? _promised;

    [Inject] private ClientSession Session { get; set; } = null!;

    /// <summary>
    /// Gates waiter changes in SaveAsync; it returns approval plus an optional owner id.
    /// </summary>
    [Inject] private SupervisorPrompt Supervisor { get; set; } = null!;
    [Inject] private IWaitersClient WaitersApi { get; set; } = null!;
    /// <summary>
    /// When empty, RenderFields shows the waiter as read-only text instead of a select.
    /// </summary>
    private List<(Guid Id, string Name)> _waiters = [];

    protected override async Task OnInitializedAsync()
    {
        _guests = Order.Guests;
        _notes = Order.Notes;
        _stagger = Order.StaggerCourses;
        _waiter = Order.WaiterId;
        (_phone, _address, _reference, _promised) = (Order.Delivery?.Phone, Order.Delivery?.Address, Order.Delivery?.Reference,
            Order.Delivery?.PromisedUtc?.ToLocalTime().TimeOfDay);
        // The tuple above leaves all four delivery fields null when Order.Delivery is null.
        // PromisedUtc is converted to local time before the time of day is kept, so 17:30 UTC
        // shown at UTC−5 becomes 12:30.
        try
        {
            // An ApiException here is swallowed so the dialog still opens. _waiters then stays
            // empty and the waiter cannot be changed.
            var pos = await WaitersApi.GetPosWaitersAsync();
            if (pos.Waiters.Count > 0)
            {
                _waiters = pos.Waiters.Select(w => (w.Id, w.Name)).ToList();
                // If the current waiter is not in the returned list, it is put first so the select
                // has an option for its initial value. An empty result also leaves _waiters empty.
                if (_waiters.All(w => w.Id != Order.WaiterId))
                    _waiters.Insert(0, (Order.WaiterId, Order.WaiterName));
            }
        }
        catch (ApiException)
        {
        }
    }

    [Inject] private IRestaurantClient Rest { get; set; } = null!;

    /// <summary>
    /// Triggered by the Guardar button. It returns without saving when the supervisor refuses, or
    /// when an API call fails.
    /// </summary>
    private async Task SaveAsync()
    {
        Guid? ownerId = null;
        // Only a changed waiter needs approval; otherwise ownerId stays null in the request.
        if (_waiter != Order.WaiterId)
        {
            // The supervisor check runs before any API call, so a refusal leaves the order
            // untouched and the dialog open with the edits kept.
            var (ok, owner) = await Supervisor.EnsureAsync(
                "tables.transfer", "Cambiar el mesero de " + Order.Label);
            if (!ok) return;
            ownerId = owner;
        }

        try
        {
            // The order update always runs first. The delivery update follows only for orders with
            // delivery data, and its result replaces updated. If _promised is set, the new time
            // goes onto the previously promised local date, or today when none existed. A cleared
            // picker sends null. If the order update succeeds and the delivery update throws, the
            // first change is already saved while the dialog shows the error.
            var updated = await Rest.UpdateOrderAsync(
                Order.Id,
                new UpdateOrderRequest(_guests, _notes, _stagger, _waiter, ownerId));
            // La hora prometida conserva el día del pedido.
            if (Order.Delivery is { } d)
                updated = await Rest.UpdateDeliveryAsync(Order.Id, new DeliveryInput(_phone!, _address, _reference,
                    _promised is { } at ? (d.PromisedUtc?.ToLocalTime().Date ?? DateTime.Today).Add(at).ToUniversalTime() : null));
            // Returns the freshest server copy, so the caller can refresh without reloading.
            MudDialog.Close(DialogResult.Ok(updated));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// The dialog body and action bar are passed as RenderFragment slots built by the two methods
    /// below.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder content)
    {
        // Fields go in a MudGrid with spacing 2. The error notice sits below the grid and receives
        // _error on each render.
        content.OpenComponent<MudGrid>(0);
        content.AddComponentParameter(1, "Spacing", 2);
        content.AddAttribute(2, "ChildContent", (RenderFragment)RenderFields);
        content.CloseComponent();

        content.OpenComponent<ErrorNotice>(3);
        content.AddComponentParameter(4, "Message", _error);
        content.CloseComponent();
    }

    /// <summary>
    /// Each item's child fragment has its own sequence space, so numbering restarts at 0 inside
    /// every lambda while the grid items use 0, 3, 6, 9 and 12.
    /// </summary>
    private void RenderFields(RenderTreeBuilder grid)
    {
        grid.OpenComponent<MudItem>(0);
        grid.AddComponentParameter(1, "xs", 6);
        grid.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudNumericField<int>>(0);
            item.AddComponentParameter(1, "Variant", Variant.Outlined);
            item.AddComponentParameter(2, "Margin", Margin.Dense);
            item.AddComponentParameter(3, "Label", "Comensales");
            item.AddComponentParameter(4, "Min", 1);
            item.AddComponentParameter(5, "Max", 200);
            item.AddComponentParameter(6, "Value", _guests);
            item.AddComponentParameter(7, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => _guests = value));
            item.CloseComponent();
        }));
        grid.CloseComponent();

        grid.OpenComponent<MudItem>(3);
        grid.AddComponentParameter(4, "xs", 6);
        grid.AddAttribute(5, "ChildContent", (RenderFragment)(item =>
        {
            // The select and the read-only field use different sequence numbers (0–6 versus 7–12),
            // so the render diff treats them as different frames.
            if (_waiters.Count > 0)
            {
                item.OpenComponent<MudSelect<Guid>>(0);
                item.AddComponentParameter(1, "Variant", Variant.Outlined);
                item.AddComponentParameter(2, "Margin", Margin.Dense);
                item.AddComponentParameter(3, "Label", "Mesero");
                item.AddComponentParameter(4, "Value", _waiter);
                item.AddComponentParameter(5, "ValueChanged",
                    EventCallback.Factory.Create<Guid>(this, value => _waiter = value));
                item.AddAttribute(6, "ChildContent", (RenderFragment)(options =>
                {
                    foreach (var w in _waiters)
                    {
                        options.OpenComponent<MudSelectItem<Guid>>(0);
                        options.AddComponentParameter(1, "Value", w.Id);
                        options.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, w.Name)));
                        options.CloseComponent();
                    }
                }));
                item.CloseComponent();
                // Skips the read-only fallback when a select was rendered.
                return;
            }

            item.OpenComponent<MudTextField<string>>(7);
            item.AddComponentParameter(8, "Variant", Variant.Outlined);
            item.AddComponentParameter(9, "Margin", Margin.Dense);
            item.AddComponentParameter(10, "Value", Order.WaiterName);
            item.AddComponentParameter(11, "Label", "Mesero");
            item.AddComponentParameter(12, "ReadOnly", true);
            item.CloseComponent();
        }));
        grid.CloseComponent();

        // Notes span the full row with a 300-character limit.
        grid.OpenComponent<MudItem>(6);
        grid.AddComponentParameter(7, "xs", 12);
        grid.AddAttribute(8, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Variant", Variant.Outlined);
            item.AddComponentParameter(2, "Margin", Margin.Dense);
            item.AddComponentParameter(3, "Label", "Notas de la cuenta");
            item.AddComponentParameter(4, "Lines", 2);
            item.AddComponentParameter(5, "MaxLength", 300);
            item.AddComponentParameter(6, "HelperText", "Alergias, celebraciones… salen en la comanda");
            item.AddComponentParameter(7, "Value", _notes);
            item.AddComponentParameter(8, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _notes = value));
            item.CloseComponent();
        }));
        grid.CloseComponent();

        // The switch maps to _stagger. The muted text below it is fixed markup explaining the
        // staged sending.
        grid.OpenComponent<MudItem>(9);
        grid.AddComponentParameter(10, "xs", 12);
        grid.AddAttribute(11, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudSwitch<bool>>(0);
            item.AddComponentParameter(1, "Color", Color.Primary);
            item.AddComponentParameter(2, "Label", "Enviar por tiempos (entradas, fuertes, postres)");
            item.AddComponentParameter(3, "Value", _stagger);
            item.AddComponentParameter(4, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => _stagger = value));
            item.CloseComponent();

            item.OpenComponent<MudText>(5);
            item.AddComponentParameter(6, "Typo", Typo.button);
            item.AddComponentParameter(7, "Class", "nx-text-muted d-block");
            item.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
                text.AddMarkupContent(0, "Solo sale a cocina el primer tiempo; los demás esperan a que el mesero los marche.")));
            item.CloseComponent();
        }));
        grid.CloseComponent();

        // Para llevar o a domicilio: teléfono, dirección, referencia y hora de entrega, como los pide OpenOrderDialog.
        if (Order.Delivery is null) return;
        // Rendered only when Order.Delivery is set, because of the early return just above.
        grid.OpenComponent<MudItem>(12);
        grid.AddComponentParameter(13, "xs", 12);
        grid.AddAttribute(14, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<PhoneField>(0);
            item.AddComponentParameter(1, "Variant", Variant.Outlined);
            item.AddComponentParameter(2, "Margin", Margin.Dense);
            item.AddComponentParameter(3, "MaxLength", 12);
            item.AddComponentParameter(4, "Value", _phone);
            item.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _phone = value));
            item.CloseComponent();
            // Both text fields go through Text, whose region lets them reuse inner sequence
            // numbers under distinct keys 6 and 7.
            Text(item, 6, "Dirección", _address, value => _address = value);
            Text(item, 7, "Barrio, apartamento o referencia", _reference, value => _reference = value);

            item.OpenComponent<MudTimePicker>(8);
            item.AddComponentParameter(9, "Variant", Variant.Outlined);
            item.AddComponentParameter(10, "Margin", Margin.Dense);
            // The label depends on Kind: Delivery gets the delivery wording, and any other kind
            // gets the pickup wording.
            item.AddComponentParameter(11, "Label", Order.Kind == OrderKind.Delivery ? "Hora de entrega" : "Hora en que lo recogen");
            item.AddComponentParameter(12, "AmPm", true);
            item.AddComponentParameter(13, "Clearable", true);
            item.AddComponentParameter(14, "Class", "mt-2");
            item.AddComponentParameter(15, "Time", _promised);
            // Clearing the picker sets _promised to null, which SaveAsync sends as no promised
            // time.
            item.AddComponentParameter(16, "TimeChanged", EventCallback.Factory.Create<TimeSpan?>(this, value => _promised = value));
            item.CloseComponent();
        }));
        grid.CloseComponent();
    }

    /// <summary>
    /// Renders one outlined text field limited to 200 characters. OpenRegion gives it its own
    /// sequence space, so key must not collide with the caller's other sequence numbers.
    /// </summary>
    private void Text(RenderTreeBuilder item, int key, string label, string? value, Action<string> changed)
    {
        item.OpenRegion(key);
        item.OpenComponent<MudTextField<string>>(0);
        item.AddComponentParameter(1, "Variant", Variant.Outlined);
        item.AddComponentParameter(2, "Margin", Margin.Dense);
        item.AddComponentParameter(3, "Label", label);
        item.AddComponentParameter(4, "MaxLength", 200);
        item.AddComponentParameter(5, "Class", "mt-2");
        item.AddComponentParameter(6, "Value", value);
        // Wraps the Action<string> so editing triggers a re-render of this component.
        item.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create(this, changed));
        item.CloseComponent();
        item.CloseRegion();
    }

    private void RenderActions(RenderTreeBuilder actions)
    {
        // Cancel only dismisses the dialog; no API call is made and edits are discarded.
        actions.OpenComponent<MudButton>(0);
        actions.AddComponentParameter(1, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        actions.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancelar")));
        actions.CloseComponent();

        actions.OpenComponent<MudButton>(3);
        actions.AddComponentParameter(4, "Variant", Variant.Filled);
        actions.AddComponentParameter(5, "Color", Color.Primary);
        // The component re-renders after the handler finishes, so a failed save shows its message
        // through ErrorNotice.
        actions.AddComponentParameter(6, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        actions.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Guardar")));
        actions.CloseComponent();
    }
}
