using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Botón de borrar fila. Delega la confirmación y el borrado, y avisa al
/// padre cuando la fila se eliminó.
/// </summary>
public partial class DeleteRowButton
{
    [Parameter, EditorRequired] public MasterKind Kind { get; set; }
    [Parameter, EditorRequired] public Guid Id { get; set; }
    [Parameter, EditorRequired] public string Name { get; set; } = string.Empty;
    [Parameter] public EventCallback OnDeleted { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    private async Task DeleteAsync()
    {
        // OnDeleted fires only when the helper returns true, so the parent reloads only after an
        // actual deletion.
        if (await MasterDeletion.DeleteAsync(Dialogs, Snackbar, Kind, Id, Name))
        {
            await OnDeleted.InvokeAsync();
        }
    }
}
