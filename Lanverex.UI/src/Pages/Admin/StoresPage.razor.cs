/*
 * Loads the branches, warehouses, registers and price lists, and opens a dialog to create or edit
 * one of them. StoreDialogs serves branches, warehouses and registers, and PriceListDialog serves
 * price lists. Any dialog closed without cancelling reloads all four lists. The store dialog
 * receives the branches, lists and register count from the last load, not fresh copies.
 */
using Lanverex.Contracts;
using Lanverex.UI.Pages.Catalog;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Sedes, bodegas, cajas y listas de precios: cada una se crea o se edita en su
/// diálogo (<see cref="StoreDialogs"/>, <see cref="PriceListDialog"/>).
/// </summary>
[RequirePermission("stores.manage")]
[Route("/admin/sucursales")]
public partial class StoresPage
{
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private IReadOnlyList<BranchDto> _branches = [];
    private IReadOnlyList<WarehouseDto> _warehouses = [];
    private IReadOnlyList<RegisterAdminDto> _registers = [];
    private IReadOnlyList<PriceListDto> _lists = [];
    private bool _loading = true;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        // The four loads run one after another. A failure keeps the lists already fetched and
        // leaves the rest as they were.
        try
        {
            _branches = await Stores.GetBranchesAsync();
            _warehouses = await Stores.GetWarehousesAsync();
            _registers = await Stores.GetRegistersAsync();
            _lists = await Stores.GetPriceListsAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task EditAsync(StoreDialogs.StoreKind kind, BranchDto? branch, WarehouseDto? warehouse, RegisterAdminDto? register)
    {
        // Uses the item's name when editing and the new-item caption otherwise. Any kind other
        // than branch or warehouse is titled as a register.
        var title = kind switch
        {
            StoreDialogs.StoreKind.Branch => branch?.Name ?? "Nueva sede",
            StoreDialogs.StoreKind.Warehouse => warehouse?.Name ?? "Nueva bodega",
            _ => register?.Name ?? "Nueva caja",
        };
        // All three entity parameters are passed whatever the kind. RegisterCount is the size of
        // the list loaded last.
        var dialog = await Dialogs.ShowAsync<StoreDialogs>(title, new DialogParameters<StoreDialogs>
        {
            { x => x.Kind, kind }, { x => x.Branch, branch }, { x => x.Warehouse, warehouse }, { x => x.Register, register },
            { x => x.Branches, _branches }, { x => x.Lists, _lists }, { x => x.RegisterCount, _registers.Count },
        }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }

    private async Task EditListAsync(PriceListDto? list)
    {
        var dialog = await Dialogs.ShowAsync<PriceListDialog>(list?.Name ?? "Nueva lista de precios",
            new DialogParameters<PriceListDialog> { { x => x.List, list } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
