/*
 * Hosts ConnectionEditor in a MudBlazor dialog, and ShowAsync opens it and turns the outcome into
 * a nullable bool. The editor reports success through OnConnected, which closes the dialog with
 * its switched flag. It reports busy changes through OnBusyChanged, which rerenders the dialog so
 * the Conectar button's Disabled state follows the editor's Busy. The captured editor reference
 * lets Conectar start the connection inside the editor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lanverex.UI.Shared;

public class ConnectionDialog : ComponentBase
{
    /// <summary>
    /// Set by reference capture once the editor is rendered, and null before that.
    /// </summary>
    private ConnectionEditor? _editor;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    private Task ConnectedAsync(bool switched)
    {
        MudDialog.Close(DialogResult.Ok(switched));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clicks on the backdrop do not close the dialog, so only the buttons or a successful connect
    /// end it.
    /// </summary>
    public static async Task<bool?> ShowAsync(IDialogService dialogs)
    {
        var dialog = await dialogs.ShowAsync<ConnectionDialog>(
            "Conexión con la caja principal",
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, BackdropClick = false });
        var result = await dialog.Result;
        // Cancel maps to null. OnConnected(true) returns true and OnConnected(false) returns
        // false. Any result without bool data also maps to null.
        return result is not null && !result.Canceled && result.Data is bool switched ? switched : null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<ConnectionEditor>(2);
            content.AddComponentParameter(3, "OnConnected", EventCallback.Factory.Create<bool>(this, ConnectedAsync));
            // StateHasChanged rerenders this dialog so Disabled below is read again after Busy
            // changes.
            content.AddComponentParameter(4, "OnBusyChanged", EventCallback.Factory.Create(this, StateHasChanged));
            content.AddComponentReferenceCapture(5, value => _editor = (ConnectionEditor)value);
            content.CloseComponent();
        }));
        builder.AddAttribute(6, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(7);
            actions.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(9, "ChildContent", (RenderFragment)(child => child.AddContent(10, "Cancelar")));
            actions.CloseComponent();
            actions.AddMarkupContent(11, "\n        ");
            actions.OpenComponent<MudButton>(12);
            actions.AddComponentParameter(13, "Variant", Variant.Filled);
            actions.AddComponentParameter(14, "Color", Color.Primary);
            // Busy is read only at render time, and while _editor is still null the button counts
            // as enabled.
            actions.AddComponentParameter(15, "Disabled", _editor?.Busy ?? false);
            // Relies on _editor having been captured by the time the button is clicked.
            actions.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _editor!.ConnectAsync()));
            actions.AddAttribute(17, "ChildContent", (RenderFragment)(child => child.AddContent(18, "Conectar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
