/*
 * Shows a Blazor dialog that asks for a free-text note explaining how an offline held sale was
 * resolved, then sends that note to the held-sales client. The render tree shows the sale number
 * and total, a note field bound to _note, an error notice and cancel/confirm buttons. Saving
 * checks the note, calls the client and closes the dialog with a true result on success. On an
 * ApiException it keeps the dialog open and shows the message instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Sales;

public class ResolveOfflineHeldDialog : ComponentBase
{
    [Inject] private IOfflineHeldClient Held { get; set; } = null!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// The caller must supply this: its Id is sent with the resolution, while Number and Total are
    /// only displayed.
    /// </summary>
    [Parameter, EditorRequired] public OfflineHeldSaleDto Sale { get; set; } = null!;

    private string _note = string.Empty;
    private string? _error;
    /// <summary>
    /// Set only during the client call; while it is true the confirm button is rendered disabled.
    /// </summary>
    private bool _busy;

    private async Task SaveAsync()
    {
        // Clearing first removes a stale message from an earlier failed attempt.
        _error = null;
        // Whitespace-only notes are rejected here before any request, since the field's Required
        // flag does not block the button click.
        if (string.IsNullOrWhiteSpace(_note))
        {
            _error = "Escriba cómo se resolvió la venta.";
            return;
        }
        _busy = true;
        try
        {
            // Only an ApiException is caught and shown; any other exception propagates, and the
            // finally block still re-enables the button.
            await Held.ResolveOfflineHeldAsync(Sale.Id, new ResolveOfflineHeldRequest(_note));
            // Reached only when the call did not throw; Ok(true) lets the opener know the sale was
            // marked resolved.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        // Sequence numbers must stay unique and fixed per source position so the renderer can diff
        // correctly; keep them stable when editing.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddAttribute(3, "Typo", Typo.body2);
            content.AddAttribute(4, "Class", "mb-3");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(6, Sale.Number);
                text.AddContent(7, " por ");
                text.OpenElement(8, "b");
                text.AddContent(9, PosState.Money(Sale.Total));
                text.CloseElement();
                text.AddContent(10, " dejará de esperar registro. Esto no crea la venta.");
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(11);
            content.AddAttribute(12, "Variant", Variant.Outlined);
            content.AddAttribute(13, "Margin", Margin.Dense);
            content.AddAttribute(14, "Label", "Cómo se resolvió");
            content.AddAttribute(15, "Required", true);
            content.AddAttribute(16, "RequiredError", "Obligatorio");
            content.AddAttribute(17, "MaxLength", 300);
            content.AddAttribute(18, "Immediate", true);
            content.AddAttribute(19, "Value", _note);
            // With Immediate set, this updates _note on each keystroke, so SaveAsync reads the
            // current text.
            content.AddAttribute(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _note = value));
            content.CloseComponent();

            content.OpenComponent<ErrorNotice>(21);
            content.AddAttribute(22, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(23, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(24);
            // Closes the dialog as cancelled without calling the client.
            actions.AddAttribute(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(26, "ChildContent", (RenderFragment)(text => text.AddContent(27, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(28);
            actions.AddAttribute(29, "Variant", Variant.Filled);
            actions.AddAttribute(30, "Color", Color.Primary);
            actions.AddAttribute(31, "Disabled", _busy);
            actions.AddAttribute(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, "Marcar resuelta")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
