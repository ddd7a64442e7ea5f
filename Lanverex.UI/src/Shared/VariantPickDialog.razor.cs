/*
 * Shows a dialog that loads a variant template's matrix and lets the user pick one cell, then
 * returns that cell to the caller. ShowAsync passes the template id, name and price flag as dialog
 * parameters. On initialization the component fetches the matrix and renders a VariantMatrixTable
 * in pick mode, whose OnPick closes the dialog with the chosen cell. Cancelling, or closing
 * without a pick, makes ShowAsync return null.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

// Diálogo para elegir una celda de una plantilla de variantes.
//
// Uso:
//   var cell = await VariantPickDialog.ShowAsync(Dialogs, tpl.Id, nombre);
//   if (cell is null) return;
public class VariantPickDialog : ComponentBase
{
    [Inject] private ICatalogAdvancedClient Advanced { get; set; } = null!;

    /// <summary>
    /// Supplied by the dialog provider when this component is shown through IDialogService; Pick
    /// and the cancel button use it to end the dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public Guid TemplateId { get; set; }
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public bool ShowPrice { get; set; } = true;

    private VariantMatrixDto? _matrix;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Until this returns, both _matrix and _error are null, and the render uses that state
            // to show a skeleton.
            _matrix = await Advanced.GetVariantsAsync(TemplateId);
        }
        catch (ApiException e)
        {
            // Only ApiException is caught and its message displayed; any other exception
            // propagates out of initialization.
            _error = e.Message;
        }
    }

    /// <summary>
    /// The chosen cell travels as the result's Data, which ShowAsync casts back.
    /// </summary>
    private void Pick(VariantCellDto cell) => MudDialog.Close(DialogResult.Ok(cell));

    public static async Task<VariantCellDto?> ShowAsync(
        IDialogService dialogs, Guid templateId, string name, bool showPrice = true)
    {
        var dlg = await dialogs.ShowAsync<VariantPickDialog>(name, new DialogParameters<VariantPickDialog>
        {
            { x => x.TemplateId, templateId },
            { x => x.Name, name },
            { x => x.ShowPrice, showPrice },
        }, new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });

        var result = await dlg.Result;
        // A null result, a cancellation, or Data that is not a VariantCellDto all yield null, so
        // callers need only a null check.
        return result is not null && !result.Canceled ? result.Data as VariantCellDto : null;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);

        builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(2);
            title.AddComponentParameter(3, "Typo", Typo.h6);
            title.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(5, Name)));
            title.CloseComponent();

            title.OpenComponent<MudText>(6);
            title.AddComponentParameter(7, "Typo", Typo.body2);
            title.AddComponentParameter(8, "Class", "nx-text-muted");
            title.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, "Elija la variante")));
            title.CloseComponent();
        }));

        builder.AddAttribute(11, "DialogContent", (RenderFragment)(content =>
        {
            if (_matrix is null && _error is null)
            {
                content.OpenComponent<MudSkeleton>(12);
                content.AddComponentParameter(13, "Height", "160px");
                content.AddComponentParameter(14, "SkeletonType", SkeletonType.Rectangle);
                content.CloseComponent();
            }
            else if (_matrix is { } matrix)
            {
                // If every cell is inactive, the table would show an empty grid, so a hint
                // pointing to the product's Variants tab is shown instead.
                if (matrix.Cells.Any(c => c.IsActive))
                {
                    // No Quantities is passed, so the table runs in pick mode with clickable
                    // buttons.
                    content.OpenComponent<VariantMatrixTable>(15);
                    content.AddComponentParameter(16, "Matrix", matrix);
                    content.AddComponentParameter(17, "ShowPrice", ShowPrice);
                    content.AddComponentParameter(18, "OnPick",
                        EventCallback.Factory.Create<VariantCellDto>(this, Pick));
                    content.CloseComponent();
                }
                else
                {
                    content.OpenComponent<MudText>(19);
                    content.AddComponentParameter(20, "Class", "pa-4");
                    content.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(22,
                        "Este producto no tiene variantes activas. Créelas en su ficha, pestaña Variantes.")));
                    content.CloseComponent();
                }
            }

            // Rendered on every pass with the current _error, which stays null while loading and
            // after a successful load.
            content.OpenComponent<ErrorNotice>(23);
            content.AddComponentParameter(24, "Message", _error);
            content.CloseComponent();
        }));

        builder.AddAttribute(25, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(26);
            actions.AddComponentParameter(27, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, "Cancelar")));
            actions.CloseComponent();
        }));

        builder.CloseComponent();
    }
}
