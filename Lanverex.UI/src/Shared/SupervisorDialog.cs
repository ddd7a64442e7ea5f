/*
 * Builds in code a MudBlazor dialog that collects a reason and then a supervisor PIN or
 * fingerprint. It sends a SupervisorAuthorizationRequest carrying Permission and closes with the
 * returned authorization as the dialog result. A PIN goes from PinPad's OnSubmit to
 * AuthorizeAsync, and a finger image goes from FingerprintListener's OnImage to
 * AuthorizeWithFingerAsync. Both paths refuse to send while the reason is blank. The _busy flag
 * set during the PIN request is passed to PinPad as Busy and to the listener as the inverse of
 * Active.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Pide el PIN o la huella de un supervisor para autorizar una acción que requiere un permiso.
/// Devuelve la autorización.
/// </summary>
public class SupervisorDialog : ComponentBase
{
    /// <summary>
    /// Closing this cascaded instance with Ok(auth) hands the authorization to the code that opened
    /// the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter, EditorRequired] public string Permission { get; set; } = string.Empty;
    /// <summary>
    /// When non-blank, the reason text field is not rendered and this value is used as the reason.
    /// </summary>
    [Parameter] public string? Reason { get; set; }
    [Parameter] public string ActionLabel { get; set; } = string.Empty;
    [Inject] private IAuthClient Auth { get; set; } = null!;

    private string _reason = string.Empty;
    private string? _error;
    private bool _busy;
    /// <summary>
    /// Assigned by the reference capture during rendering, so it is only usable after the first
    /// render.
    /// </summary>
    private PinPad _pad = null!; // se enlaza al renderizar

    protected override void OnInitialized()
    {
        // Runs once, so a later change to Reason does not update _reason; "  cierre  " becomes
        // "cierre".
        if (!string.IsNullOrWhiteSpace(Reason)) _reason = Reason!.Trim();
    }

    private async Task AuthorizeAsync(string pin)
    {
        if (string.IsNullOrWhiteSpace(_reason))
        {
            _error = "Indique el motivo.";
            return;
        }
        // The EventCallback re-renders when the await yields, so the pad and listener see Busy
        // while the request is pending.
        _busy = true;
        _error = null;
        try
        {
            // The PIN path sends no finger image.
            var req = new SupervisorAuthorizationRequest(pin, Permission, _reason, null);
            var auth = await Auth.AuthorizeSupervisorAsync(req);
            // Reached only on success; an ApiException keeps the dialog open.
            MudDialog.Close(DialogResult.Ok(auth));
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            // Null-conditional because the pad reference is set by rendering.
            _pad?.Reset();
        }
        finally
        {
            // Cleared on success and failure alike.
            _busy = false;
        }
    }

    // Autorización por huella: el supervisor pone el dedo en lugar del PIN.
    private async Task AuthorizeWithFingerAsync(FingerImageDto image)
    {
        if (string.IsNullOrWhiteSpace(_reason))
        {
            _error = "Indique el motivo antes de poner el dedo.";
            // This handler is a plain Func rather than an EventCallback, so the component is not
            // re-rendered automatically and the error would not appear without this call.
            StateHasChanged();
            return;
        }
        _error = null;
        var auth = await Auth.AuthorizeSupervisorAsync(
            new SupervisorAuthorizationRequest(string.Empty, Permission, _reason, image));
        MudDialog.Close(DialogResult.Ok(auth));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match elements across renders.
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.subtitle1);
            content.AddComponentParameter(4, "Class", "mb-2");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, ActionLabel)));
            content.CloseComponent();

            // Tests the parameter, not _reason, so the field stays visible while the user types.
            if (string.IsNullOrWhiteSpace(Reason))
            {
                content.OpenComponent<MudTextField<string>>(7);
                content.AddComponentParameter(8, "Margin", Margin.Dense);
                content.AddComponentParameter(9, "Label", "Motivo");
                content.AddComponentParameter(10, "Required", true);
                content.AddComponentParameter(11, "RequiredError", "Obligatorio");
                content.AddComponentParameter(12, "MaxLength", 200);
                content.AddComponentParameter(13, "Variant", Variant.Outlined);
                content.AddComponentParameter(14, "AutoFocus", true);
                content.AddComponentParameter(15, "Class", "mb-3");
                content.AddComponentParameter(16, "Value", _reason);
                content.AddComponentParameter(17, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { _reason = value; }));
                content.CloseComponent();
            }

            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "nx-center");
            content.OpenComponent<PinPad>(20);
            content.AddComponentParameter(21, "Busy", _busy);
            // Only focuses the pad when the reason field, which has its own AutoFocus, is absent.
            content.AddComponentParameter(22, "AutoFocus", !string.IsNullOrWhiteSpace(Reason));
            content.AddComponentParameter(23, "OnSubmit", EventCallback.Factory.Create<string>(this, AuthorizeAsync));
            content.AddComponentReferenceCapture(24, pad => _pad = (PinPad)pad);
            content.CloseComponent();
            content.CloseElement();

            content.OpenElement(26, "div");
            content.AddAttribute(27, "class", "mt-3");
            content.OpenComponent<FingerprintListener>(28);
            content.AddComponentParameter(29, "Prompt", "O el supervisor pone el dedo en el lector");
            content.AddComponentParameter(30, "OnImage", (Func<FingerImageDto, Task>)AuthorizeWithFingerAsync);
            // The listener is inactive while a PIN request is in progress.
            content.AddComponentParameter(31, "Active", !_busy);
            content.CloseComponent();
            content.CloseElement();

            content.OpenComponent<ErrorNotice>(33);
            content.AddComponentParameter(34, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(35, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(36);
            actions.AddComponentParameter(37, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, "Cancelar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
