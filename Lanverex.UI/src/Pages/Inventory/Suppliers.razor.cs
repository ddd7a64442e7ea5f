/*
 * Page for supplier records: the grid pulls each page from the inventory client, filtered by the
 * search text, and clicking a row or creating opens the supplier dialog. When a dialog closes
 * without being canceled, or the deleted-suppliers view reports a change, the grid reloads from
 * the server.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>Mantenedor de proveedores. Crear/editar en un diálogo; un clic en la
/// fila abre el mismo diálogo con el proveedor precargado.</summary>
[Route("/inventario/proveedores")]
[RequirePermission("purchases.suppliers")]
public partial class Suppliers
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;

    private MudDataGrid<SupplierDto> _grid = null!;
    private string? _search;

    private async Task<GridData<SupplierDto>> LoadPageAsync(GridState<SupplierDto> state, CancellationToken ct)
    {
        try
        {
            // The grid's zero-based page index becomes a skip count, so page 2 with page size 25
            // skips 50 suppliers.
            var page = await Inventory.GetSuppliersPageAsync(_search, state.Page * state.PageSize, state.PageSize, ct);
            return new GridData<SupplierDto> { Items = page.Items, TotalItems = page.Total };
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // An API failure shows its message and leaves the grid empty instead of throwing.
            return new GridData<SupplierDto> { Items = Array.Empty<SupplierDto>(), TotalItems = 0 };
        }
    }

    /// <summary>
    /// Before the grid reference is set, this does nothing.
    /// </summary>
    private Task LoadAsync() => _grid?.ReloadServerData() ?? Task.CompletedTask;

    private async Task EditAsync(SupplierDto? s)
    {
        var dlg = await Dialogs.ShowAsync<SupplierDialog>(s is null ? "Nuevo proveedor" : s.Name,
            new DialogParameters<SupplierDialog> { { x => x.Supplier, s } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });

        var result = await dlg.Result;
        if (result is not null && !result.Canceled)
        {
            // The result "eliminado" means the supplier was deleted, so the save message is
            // skipped, but the grid still reloads.
            if (result.Data is not string mode || mode != "eliminado")
                Snackbar.Add("Proveedor guardado.", Severity.Success);
            await LoadAsync();
        }
    }

    private async Task ShowDeletedAsync()
    {
        // The grid reloads only when the call returns true.
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.Supplier, "Proveedores eliminados"))
            await LoadAsync();
    }
}
