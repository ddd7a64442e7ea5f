/*
 * Collects the user's PIN in a MudBlazor dialog and sends it to ITrainingClient.EndTrainingAsync.
 * On success it closes the dialog with the returned result as its data, so the page that opened it
 * can read what was erased. The PIN lives in _pin, which the text field's ValueChanged callback
 * updates. The end button stays disabled while _pin is blank or a request is running. An
 * ApiException keeps the dialog open and shows its message through ErrorNotice.
 */
namespace Lanverex.UI.Pages.Admin;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

/// <summary>Diálogo para terminar la capacitación: pide el PIN y devuelve lo que se borró.</summary>
public class TrainingEndDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog host. Close and Cancel on it decide what the
    /// opener's dialog.Result receives.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ITrainingClient Training { get; set; } = null!;

    private string _pin = "";
    private string? _error;
    private bool _busy;

    /// <summary>
    /// Runs from the end button's EventCallback created with this component. Blazor therefore
    /// re-renders once the call first yields, and the buttons show as disabled while the request is
    /// in flight.
    /// </summary>
    private async Task EndAsync()
    {
        _busy = true;
        // Clears an earlier failure so the error notice disappears when the user retries.
        _error = null;
        try
        {
            // The ?? sends an empty PIN instead of null if _pin was set to null through
            // ValueChanged.
            var result = await Training.EndTrainingAsync(new EndTrainingRequest(_pin ?? ""));
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (ApiException api)
        {
            // Only ApiException is caught. The dialog stays open and shows the message, and any
            // other exception propagates out of the handler.
            _error = api.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.body1);
            content.AddComponentParameter(4, "Class", "mb-3");
            content.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(6,
                "Se borra todo lo que se registró durante la capacitación y los datos vuelven a quedar como estaban al empezar. " +
                "Los usuarios conectados deberán volver a ingresar.")));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(7);
            content.AddComponentParameter(8, "Label", "Su PIN");
            content.AddComponentParameter(9, "InputType", InputType.Password);
            content.AddComponentParameter(10, "InputMode", InputMode.numeric);
            content.AddComponentParameter(11, "MaxLength", 8);
            content.AddComponentParameter(12, "Variant", Variant.Outlined);
            content.AddComponentParameter(13, "Margin", Margin.Dense);
            content.AddComponentParameter(14, "Required", true);
            content.AddComponentParameter(15, "RequiredError", "Obligatorio");
            content.AddComponentParameter(16, "AutoFocus", true);
            content.AddComponentParameter(17, "Immediate", true);
            content.AddComponentParameter(18, "Value", _pin);
            // Writes every change back into _pin. With Immediate set, this happens as the user
            // types, so the end button's Disabled check below is recomputed on each keystroke.
            content.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _pin = value));
            content.CloseComponent();

            content.OpenComponent<ErrorNotice>(20);
            content.AddComponentParameter(21, "Message", _error);
            content.AddComponentParameter(22, "Title", "No se terminó la capacitación");
            content.CloseComponent();
        }));
        builder.AddComponentParameter(23, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(24);
            actions.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddComponentParameter(26, "Disabled", _busy);
            actions.AddComponentParameter(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(29);
            actions.AddComponentParameter(30, "Variant", Variant.Filled);
            actions.AddComponentParameter(31, "Color", Color.Warning);
            // Blocks a second request while one is running. It also blocks a PIN that is empty or
            // whitespace only, such as "  ".
            actions.AddComponentParameter(32, "Disabled", _busy || string.IsNullOrWhiteSpace(_pin));
            actions.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EndAsync));
            actions.AddComponentParameter(34, "ChildContent", (RenderFragment)(text => text.AddContent(35, "Terminar y borrar lo practicado")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
