/*
 * Renders a red "Eliminar" MudButton for a single master record. The click is passed to
 * MasterDeletion.DeleteAsync with the injected dialog and snackbar services and the record's kind,
 * id and name. The parent is notified through OnDeleted only when that call reports success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Botón "Eliminar" de un maestro, con su confirmación reutilizable
/// + el llamado a DELETE. Se usa en los DataRow de cada maestro.
/// </summary>
public class DeleteDialogButton : ComponentBase
{
    /// <summary>
    /// SVG path markup, passed to MudButton as the StartIcon string.
    /// </summary>
    private const string DeleteIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zM9 9h6c.55 0 1 .45 1 1v8c0 .55-.45 1-1 1H9c-.55 0-1-.45-1-1v-8c0-.55.45-1 1-1zm6.5-5l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>";

    [Parameter, EditorRequired]
    public MasterKind Kind { get; set; }

    [Parameter, EditorRequired]
    public Guid Id { get; set; }

    [Parameter, EditorRequired]
    public string Name { get; set; } = string.Empty;

    /// <summary>Refrescar la grilla de la página que contiene este botón.</summary>
    [Parameter]
    public EventCallback OnDeleted { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private IDialogService Dialogs { get; set; } = default!;

    private async Task DeleteAsync()
    {
        // A false result skips the callback, so the parent grid is not refreshed after a cancelled
        // or failed delete.
        if (await MasterDeletion.DeleteAsync(Dialogs, Snackbar, Kind, Id, Name))
        {
            // If the parent bound no OnDeleted handler, this invocation completes without doing
            // anything.
            await OnDeleted.InvokeAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Color", Color.Error);
        builder.AddComponentParameter(2, "StartIcon", DeleteIcon);
        builder.AddComponentParameter(3, "Class", "mr-auto");
        // Passing this as the receiver makes this component re-render after DeleteAsync finishes.
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(6, "Eliminar")));
        builder.CloseComponent();
    }
}
