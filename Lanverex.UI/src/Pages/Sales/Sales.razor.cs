/*
 * Shows a dialog that applies a party's advance balance against what it owes or is owed, through
 * hand-built MudBlazor render trees. The entered amount starts at the largest allowed value, the
 * smaller of Available and Debt. The dialog content shows the balances and the remaining debt, and
 * has inputs that write into _amount and _note. The action buttons call SaveAsync, which checks
 * the amount again, sends it through IAdvanceClient and closes the dialog with the server result.
 * The render methods and SaveAsync share the _amount, _note, _error and _busy fields, so each
 * input or save re-renders the dialog with the new values.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using MudBlazor;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Cruza un anticipo contra la cuenta (cobro o pago). Nunca excede lo
/// disponible ni lo que queda debiendo.
/// </summary>
public class ApplyAdvanceDialog : ComponentBase
{
    private const string CrossIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6.14 11.86l-2.78 2.79c-.19.2-.19.51 0 .71l2.78 2.79c.31.32.85.09.85-.35V16H13c.55 0 1-.45 1-1s-.45-1-1-1H6.99v-1.79c0-.45-.54-.67-.85-.35zm14.51-3.21l-2.78-2.79c-.31-.32-.85-.09-.85.35V8H11c-.55 0-1 .45-1 1s.45 1 1 1h6.01v1.79c0 .45.54.67.85.35l2.78-2.79c.2-.19.2-.51.01-.7z\"/>";

    /// <summary>
    /// Cascaded by the enclosing MudBlazor dialog host; Close and Cancel on it end the dialog and
    /// return to whoever opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }
    [Parameter] public AdvancePartyKind Party { get; set; }
    [Parameter] public Guid PartyId { get; set; }
    [Parameter] public decimal Available { get; set; }
    [Parameter] public decimal Debt { get; set; }

    [Inject] private IAdvanceClient Advances { get; set; }

    private decimal _amount;
    private string _note;
    private string _error;
    private bool _busy;

    /// <summary>
    /// Upper bound for the amount, e.g. Available 50,000 and Debt 30,000 give 30,000. If either is
    /// zero the bound is 0, which keeps the apply button disabled.
    /// </summary>
    private decimal Max => Math.Min(Available, Debt);

    private bool IsCustomer => Party == AdvancePartyKind.Customer;

    /// <summary>
    /// Defaults to crossing as much as possible, so the remaining figure first shows Debt minus
    /// Max.
    /// </summary>
    protected override void OnInitialized() => _amount = Max;

    private async Task SaveAsync()
    {
        _error = null;
        // Checked again here because the field's Max only limits input in the UI; the message
        // quotes the bound.
        if (_amount > Max)
        {
            _error = $"Se pueden cruzar hasta {PosState.Money(Max)}.";
            return;
        }
        // Disables the apply button while the request runs, so repeated clicks don't send it
        // twice.
        _busy = true;
        // Only ApiException is caught and its message is shown through ErrorNotice; any other
        // exception escapes. The finally block clears _busy in both cases.
        try
        {
            var res = await Advances.ApplyAdvanceAsync(Party, PartyId,
                new ApplyAdvanceRequest(_amount, _note));
            // The response from ApplyAdvanceAsync becomes the dialog's result for the caller.
            MudDialog.Close(DialogResult.Ok(res));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Sequence numbers are fixed literals for each call site, so Blazor's diff can match frames
    /// between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "nx-pay-after mb-3");

        b.OpenElement(2, "div");
        b.OpenElement(3, "span");
        b.AddContent(4, "Anticipos disponibles");
        b.CloseElement();
        b.OpenElement(5, "b");
        b.AddContent(6, PosState.Money(Available));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(7, "div");
        b.OpenElement(8, "span");
        b.AddContent(9, IsCustomer ? "Debe en cartera" : "Se le debe");
        b.CloseElement();
        b.OpenElement(10, "b");
        b.AddContent(11, PosState.Money(Debt));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "total");
        b.OpenElement(14, "span");
        b.AddContent(15, "Queda ");
        b.AddContent(16, IsCustomer ? "debiendo" : "por pagar");
        b.CloseElement();
        b.OpenElement(17, "b");
        // Floored at zero, e.g. Debt 30,000 with 10,000 entered shows 20,000.
        b.AddContent(18, PosState.Money(Math.Max(0m, Debt - _amount)));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();

        b.OpenComponent<MudNumericField<decimal>>(19);
        b.AddComponentParameter(20, "Variant", Variant.Outlined);
        b.AddComponentParameter(21, "Margin", Margin.Dense);
        b.AddComponentParameter(22, "Class", "nx-amount");
        b.AddComponentParameter(23, "Label", "Valor a cruzar *");
        b.AddComponentParameter(24, "Min", 0m);
        // Max is read on every render, so the field follows any change to Available or Debt.
        b.AddComponentParameter(25, "Max", Max);
        b.AddComponentParameter(26, "Format", "N0");
        b.AddComponentParameter(27, "Immediate", true);
        b.AddComponentParameter(28, "HideSpinButtons", true);
        b.AddComponentParameter(29, "Value", _amount);
        // With Immediate set, each keystroke updates _amount, and the re-render recomputes the
        // remaining amount and the button state.
        b.AddComponentParameter(30, "ValueChanged",
            EventCallback.Factory.Create<decimal>(this, value => _amount = value));
        b.CloseComponent();

        b.OpenComponent<MudTextField<string>>(31);
        b.AddComponentParameter(32, "Variant", Variant.Outlined);
        b.AddComponentParameter(33, "Margin", Margin.Dense);
        b.AddComponentParameter(34, "Label", "Nota (motivo u observación)");
        b.AddComponentParameter(35, "MaxLength", 200);
        b.AddComponentParameter(36, "Class", "mt-3");
        b.AddComponentParameter(37, "Value", _note);
        b.AddComponentParameter(38, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _note = value));
        b.CloseComponent();

        b.OpenComponent<ErrorNotice>(39);
        b.AddComponentParameter(40, "Message", _error);
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        // Cancel closes without a result and without calling the server.
        b.AddComponentParameter(1, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(3, "Cancelar")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(4);
        b.AddComponentParameter(5, "Variant", Variant.Filled);
        b.AddComponentParameter(6, "Color", Color.Primary);
        b.AddComponentParameter(7, "StartIcon", CrossIcon);
        // Stays disabled while a save is running or while the amount is zero or negative.
        b.AddComponentParameter(8, "Disabled", _busy || _amount <= 0m);
        b.AddComponentParameter(9, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddAttribute(10, "ChildContent", (RenderFragment)(c => c.AddContent(11, "Cruzar")));
        b.CloseComponent();
    }
}
