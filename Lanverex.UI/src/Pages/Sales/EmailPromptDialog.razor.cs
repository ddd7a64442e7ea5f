/*
 * Renders a dialog with one email field and two buttons, built by hand with RenderTreeBuilder.
 * Each edit stored through ValueChanged updates Email and re-renders the component, so the Send
 * button's enabled state follows the text. Cancel dismisses the dialog, and Send closes it with
 * the trimmed address as the Ok result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Diálogo mínimo para capturar un correo electrónico libre.
/// </summary>
public class EmailPromptDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public string? Email { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        // The content fragment uses sequence numbers 2 to 8, so DialogActions takes 9 and the
        // buttons 10 to 21; these must stay fixed literals for the renderer's diffing.
        builder.AddAttribute(9, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EmailField>(2);
        builder.AddComponentParameter(3, "Variant", Variant.Outlined);
        builder.AddComponentParameter(4, "Margin", Margin.Dense);
        builder.AddComponentParameter(5, "Label", "Correo del cliente");
        builder.AddComponentParameter(6, "AutoFocus", true);
        builder.AddComponentParameter(7, "Value", Email);
        // The callback's receiver is this component, so Blazor re-renders it after each change and
        // recomputes Disabled below.
        builder.AddComponentParameter(8, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => Email = value));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(10);
        builder.AddComponentParameter(11, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(text => text.AddContent(13, "Cancelar")));
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenComponent<MudButton>(15);
        builder.AddComponentParameter(16, "Variant", Variant.Filled);
        builder.AddComponentParameter(17, "Color", Color.Primary);
        // Send is enabled only for a non-blank value containing '@': "ana" keeps it disabled and
        // "ana@x" enables it. No other format check is made.
        builder.AddComponentParameter(18, "Disabled", string.IsNullOrWhiteSpace(Email) || !Email.Contains('@'));
        builder.AddComponentParameter(19, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(Email!.Trim()))));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, "Enviar")));
        builder.CloseComponent();
    }
}
