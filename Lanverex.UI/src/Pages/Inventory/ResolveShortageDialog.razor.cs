/*
 * Sends a trimmed note to resolve the given shortage, closing the dialog with the returned result
 * or showing the API error message.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Pages.Inventory;

// Cierra un faltante de stock dejado por una venta, registrando qué se hizo.
public partial class ResolveShortageDialog : ComponentBase
{
    [CascadingParameter]
    public IMudDialogInstance Dialog { get; set; } = null!;

    [Parameter]
    public ShortageDto Shortage { get; set; } = null!;

    [Inject]
    private IInventoryAdvancedClient Inventory { get; set; } = null!;

    private string? _note;
    private string? _error;
    private bool _busy;

    private async Task SaveAsync()
    {
        // A blank or whitespace-only note sends nothing and leaves the dialog open.
        if (string.IsNullOrWhiteSpace(_note))
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            var resolved = await Inventory.ResolveShortageAsync(
                Shortage.Id,
                new ResolveShortageRequest(_note.Trim()));
            Dialog.Close(DialogResult.Ok(resolved));
        }
        catch (ApiException ex)
        {
            // Other exception types are not caught here.
            _error = ex.Message;
        }
        finally
        {
            // Runs after success or ApiException alike, clearing the busy flag.
            _busy = false;
        }
    }
}
