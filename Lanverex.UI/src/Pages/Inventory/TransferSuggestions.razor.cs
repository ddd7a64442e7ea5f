using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// <c>/inventario/sugerido-traslado</c> — qué le falta a una bodega para llegar a su máximo, tomando de la bodega
/// principal u otra elegida, y un “Trasladar N” que arma el traslado en un clic — queda en tránsito hasta que lo reciban.
/// </summary>
[Route("/inventario/sugerido-traslado")]
[RequirePermission("inventory.transfers")]
public partial class TransferSuggestions
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;

    private IReadOnlyList<WarehouseDto> _warehouses = Array.Empty<WarehouseDto>();
    private Guid? _to;                       // la bodega a reponer — obligatoria; sin ella no hay nada que sugerir
    private Guid? _from;                     // de dónde se saca; sin ella, de la principal
    private bool _onlyBelow = true;
    private List<Row> _rows = [];            // vista editable: lo que falta y lo que se va a mover
    private HashSet<Row> _selected = [];
    private TransferSuggestionsDto? _result;
    private bool _loading;
    private bool _busy;

    /// <summary>Lo marcado y con cantidad.</summary>
    private List<Row> Selected => _selected.Where(r => r.Quantity > 0).ToList();

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _warehouses = (await Stores.GetWarehousesAsync()).Where(w => w.IsActive).ToList();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task LoadAsync()
    {
        _result = null;
        _rows = [];
        // Rows are rebuilt below, and Row compares by reference, so a selection carried over from
        // the old rows would match nothing.
        _selected = new HashSet<Row>();
        if (_to is not { } to) return;               // todavía no se elige a quién reponer

        _loading = true;
        try
        {
            _result = await Inventory.GetTransferSuggestionsAsync(to, _from, _onlyBelow);
            _rows = _result.Rows.Select(r => new Row(r)).ToList();
            // Every row with a quantity starts checked. A row later edited to 0 stays checked but
            // is dropped by Selected.
            _selected = _rows.Where(r => r.Quantity > 0).ToHashSet();   // todo lo que falta, marcado
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    private Task ToChanged(Guid? id)
    {
        _to = id;
        // This keeps source and destination distinct; the "Sale de" list also hides _to.
        if (_from == id) _from = null;               // no se traslada a la misma bodega
        return LoadAsync();
    }

    private Task FromChanged(Guid? id)
    {
        _from = id;
        return LoadAsync();
    }

    private Task OnlyBelowChanged(bool v)
    {
        _onlyBelow = v;
        return LoadAsync();
    }

    /// <summary>
    /// “Trasladar N”: un traslado con los productos elegidos — queda en tránsito hasta que lo reciban — y se
    /// vuelve a armar la sugerencia.
    /// </summary>
    private async Task CreateAsync()
    {
        // The ids come from the loaded suggestion, not from _to/_from, so the transfer uses the
        // warehouses the shown rows were computed for. When _from is null, the server-resolved
        // source is used.
        if (_result is not { } r) return;
        var lines = Selected.Select(x => new TransferLineInput(x.Item.ProductId, x.Quantity)).ToList();

        _busy = true;
        try
        {
            var t = await Inventory.SendTransferAsync(new TransferRequest(
                r.FromWarehouseId,
                r.ToWarehouseId,
                Notes: "Reposición sugerida",
                Lines: lines));

            Snackbar.Add($"Traslado {t.Number} enviado a {t.To}: queda en tránsito hasta que lo reciban.",
                Severity.Success);
            // Rebuilding discards the user's edits and selection and shows the suggestion as it
            // now stands.
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    /// <summary>Una fila editable: la sugerencia y la cantidad que se va a trasladar.</summary>
    private sealed class Row
    {
        public Row(TransferSuggestionDto item)
        {
            Item = item;
            // The table caps edits at Available, but the starting Suggested value is not capped
            // here.
            Quantity = item.Suggested;               // arranca en lo sugerido; se edita en la tabla
        }

        public TransferSuggestionDto Item { get; }
        public decimal Quantity { get; set; }
    }
}
