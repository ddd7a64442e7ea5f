/*
 * A modal dialog that shows one fraud alert and lets the user mark it as reviewed, with an
 * optional note. The text field keeps `_note` current, and "Marcar revisada" runs SaveAsync.
 * SaveAsync sends the alert id and note through the fraud client, then closes the dialog with the
 * returned DTO, or shows an API error and stays open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

public class ReviewFraudDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the MudBlazor dialog host; SaveAsync and Cancel dereference it with `!`, so the
    /// component expects to be opened as a dialog.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Parameter, EditorRequired]
    public FraudAlertDto Alert { get; set; } = default!;

    [Inject]
    private IFraudClient Fraud { get; set; } = default!;

    /// <summary>
    /// Null until the user types; sent as-is, so an untouched field submits a null note.
    /// </summary>
    private string? _note;
    private string? _error;
    /// <summary>
    /// Disables the save button while a request is in flight.
    /// </summary>
    private bool _busy;

    private async Task SaveAsync()
    {
        // Clearing the old error means a retry shows only the outcome of this attempt.
        _busy = true; _error = null;
        try
        {
            var reviewed = await Fraud.ReviewFraudAlertAsync(
                Alert.Id, new ReviewFraudAlertRequest(_note));
            // The caller receives the reviewed alert returned by the server as the dialog's data.
            MudDialog!.Close(DialogResult.Ok(reviewed));
        }
        catch (ApiException ex)
        {
            // Only ApiException is turned into an inline message, and the dialog stays open for a
            // retry.
            _error = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so a failed save re-enables the button.
            _busy = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudText>(2);
            content.AddComponentParameter(3, "Typo", Typo.body1);
            content.AddComponentParameter(4, "Class", "mb-2");
            content.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
            {
                text.OpenElement(6, "strong");
                text.AddContent(7, Alert.User);
                text.CloseElement();
                text.AddContent(8, " en ");
                text.AddContent(9, Alert.Register);
                text.AddContent(10, ": ");
                // Lowercased to read mid-sentence, e.g. with Count 7 and Threshold 3 the line ends
                // "… 7 veces (normal hasta 3)".
                text.AddContent(11, Alert.Label.ToLowerInvariant());
                text.AddContent(12, " ");
                text.AddContent(13, Alert.Count);
                text.AddContent(14, " veces (normal hasta ");
                text.AddContent(15, Alert.Threshold);
                text.AddMarkupContent(16, ")\n");
                // The amount segment appears only for positive amounts; zero or negative amounts
                // render nothing.
                if (Alert.Amount > 0m)
                {
                    text.OpenElement(17, "span");
                    text.AddMarkupContent(18, " · ");
                    text.AddContent(19, PosState.Money(Alert.Amount));
                    text.CloseElement();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(21);
            content.AddComponentParameter(22, "Label", "Qué encontró (opcional)");
            content.AddComponentParameter(23, "Variant", Variant.Outlined);
            content.AddComponentParameter(24, "Margin", Margin.Dense);
            content.AddComponentParameter(25, "Lines", 3);
            content.AddComponentParameter(26, "MaxLength", 500);
            // Immediate makes ValueChanged fire on each keystroke, so `_note` is current when Save
            // is clicked.
            content.AddComponentParameter(27, "Immediate", true);
            content.AddComponentParameter(28, "Value", _note);
            content.AddComponentParameter(29, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => { _note = value; }));
            content.CloseComponent();

            content.OpenComponent<ErrorNotice>(31);
            // Receives null after a successful save or before any attempt.
            content.AddComponentParameter(32, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(33, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(34);
            // Cancel closes the dialog without a result, and no request is sent.
            actions.AddComponentParameter(35, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
            actions.AddAttribute(36, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(37, "Cancelar");
            }));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(39);
            actions.AddComponentParameter(40, "Variant", Variant.Filled);
            actions.AddComponentParameter(41, "Color", Color.Primary);
            // Bound to `_busy`, so repeated clicks cannot submit the review twice concurrently.
            actions.AddComponentParameter(42, "Disabled", _busy);
            actions.AddComponentParameter(43, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(44, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(45, "Marcar revisada");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
