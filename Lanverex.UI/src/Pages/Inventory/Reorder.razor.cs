/*
 * Loads reorder suggestions for one warehouse, preselects the rows with a positive suggested
 * quantity and copies the chosen rows into the injected basket before opening the new-order page.
 * Warehouses load first; each filter change reloads the rows and rebuilds the selection.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

[RequirePermission("purchases.orders")]
[Route("/inventario/reposicion")]
public partial class Reorder : ComponentBase
{
    private const string OrderIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M7 18c-1.1 0-1.99.9-1.99 2S5.9 22 7 22s2-.9 2-2-.9-2-2-2zM1 3c0 .55.45 1 1 1h1l3.6 7.59-1.35 2.44C4.52 15.37 5.48 17 7 17h11c.55 0 1-.45 1-1s-.45-1-1-1H7l1.1-2h7.45c.75 0 1.41-.41 1.75-1.03l3.58-6.49c.37-.66-.11-1.48-.87-1.48H5.21l-.67-1.43c-.16-.35-.52-.57-.9-.57H2c-.55 0-1 .45-1 1zm16 15c-1.1 0-1.99.9-1.99 2s.89 2 1.99 2 2-.9 2-2-.9-2-2-2z\"/>";

    [Inject] private ReorderBasket Basket { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;

    private IReadOnlyList<WarehouseDto> _warehouses = Array.Empty<WarehouseDto>();
    private IReadOnlyList<ReorderSuggestionDto> _rows = Array.Empty<ReorderSuggestionDto>();
    private HashSet<ReorderSuggestionDto> _selected = new();
    /// <summary>
    /// Stays null when no warehouse is default or active or the warehouse call failed, and is then
    /// passed to the suggestions query as null.
    /// </summary>
    private Guid? _warehouse;
    private bool _onlyBelow = true, _loading = true;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _warehouses = await Stores.GetMyWarehousesAsync();
            // A default warehouse wins; failing that, the first active one is used.
            _warehouse = _warehouses.FirstOrDefault(w => w.IsDefault)?.Id
                         ?? _warehouses.FirstOrDefault(w => w.IsActive)?.Id;
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        // Runs even when loading warehouses failed, so suggestions are still requested.
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            _rows = await Inventory.GetReorderSuggestionsAsync(_warehouse, _onlyBelow);
            // Replaces any manual selection, so picks made before a filter change are lost.
            _selected = _rows.Where(r => r.Suggested > 0).ToHashSet();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    private Task WarehouseChanged(Guid? id) { _warehouse = id; return LoadAsync(); }
    private Task OnlyBelowChanged(bool v) { _onlyBelow = v; return LoadAsync(); }

    private void CreateOrder()
    {
        // Clearing first keeps lines from an earlier order out of the basket.
        Basket.Items.Clear();
        // Rows with zero or negative suggestions are dropped again, because the user may have
        // selected them by hand.
        Basket.Items.AddRange(_selected.Where(r => r.Suggested > 0)
            .Select(r => (r.ProductId, r.Code, r.Name, r.Suggested, r.LastCost)));
        Nav.NavigateTo("inventario/ordenes/nueva");
    }
}
