using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;
namespace Lanverex.UI.Shared;

/// Guarda en espera lo digitado en una hoja de trabajo al salir de ella, para continuarlo después.
/// Si no se pudo guardar y aun así quiere irse, se le pregunta con todas las letras.
public class SheetDraftGuard : ComponentBase
{
    [Parameter, EditorRequired] public SheetDraft? Draft { get; set; }

    /// <summary>Adónde vuelve lo digitado, para aclararlo en el aviso.</summary>
    [Parameter] public string Where { get; set; } = "la lista";

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // This catches only navigation inside the app. Closing the tab or leaving for an external
        // address does not pass through LeavingAsync.
        builder.OpenComponent<NavigationLock>(0);
        builder.AddComponentParameter(1, nameof(NavigationLock.OnBeforeInternalNavigation),
            EventCallback.Factory.Create<LocationChangingContext>(this, LeavingAsync));
        builder.CloseComponent();
    }

    private async Task LeavingAsync(LocationChangingContext context)
    {
        if (Draft is null) return;
        // Any result other than Saved or Failed lets navigation go ahead with no message.
        switch (await Draft.SaveAsync())
        {
            case DraftSave.Saved:
                Snackbar.Add($"Lo digitado quedó en espera. Continúelo desde {Where}.", Severity.Info);
                break;
            case DraftSave.Failed:
                var leave = await ConfirmDialogs.ConfirmAsync(Dialogs, "No se pudo guardar en espera",
                    "No hay conexión con el servidor y lo digitado en esta hoja se perdería. ¿Salir de todos modos?",
                    "Salir", null, "Quedarme");
                // Anything but an explicit true keeps the user on the sheet, including a dialog
                // that was simply closed.
                if (leave != true) context.PreventNavigation();
                break;
        }
    }

    /// <summary>Borra lo digitado, tras confirmarlo, y vuelve a la lista.</summary>
    public async Task DiscardAsync(string listUrl)
    {
        // With no draft there is nothing to discard and no navigation either.
        if (Draft is null) return;
        var discard = await ConfirmDialogs.ConfirmAsync(Dialogs, "Descartar",
            "Se borrará lo digitado en esta hoja. ¿Continuar?", "Descartar", null, "Cancelar");
        if (discard != true) return;
        // The draft is discarded before NavigateTo because that navigation runs through
        // LeavingAsync again, which calls SaveAsync on the draft.
        await Draft.DiscardAsync();
        Nav.NavigateTo(listUrl);
    }
}
