/*
 * Loads the active warehouses when the component initializes and pairs each one with any entry in
 * Current that has the same warehouse id, building editable rows that carry its policy id, min and
 * max. Accept checks the rows, shows an error naming the first warehouse whose max is below its
 * min, and otherwise closes the dialog with a WarehouseLimit for every row. If the API call fails,
 * the row list is left empty and the exception's message becomes the error.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.UI.Shared;

using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>Modal para fijar el mínimo y el máximo de un producto en cada bodega activa.</summary>
public partial class WarehouseLimitsDialog : ComponentBase
{
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public IReadOnlyList<WarehouseLimit> Current { get; set; } =
        Array.Empty<WarehouseLimit>();

    /// <summary>Límites del producto, mostrados como referencia en la cabecera y en cada campo vacío.</summary>
    [Parameter] public decimal? ProductMin { get; set; }
    [Parameter] public decimal? ProductMax { get; set; }

    /// <summary>
    /// Stays null until OnInitializedAsync finishes, and Accept dereferences it on that assumption.
    /// </summary>
    private List<Row>? _rows;
    private string? _error;

    /// <summary>
    /// Both helpers format a product limit with up to three decimals, so a value of 3 gives
    /// "(producto: 3)" and "3", while null gives the fallback text.
    /// </summary>
    private static string Guide(decimal? product) => product is { } v ? $"(producto: {v:0.###})" : "(producto: no tiene)";
    private static string Plain(decimal? product) => product is { } v ? v.ToString("0.###") : "—";

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Active warehouses only, ordered by branch and then by name.
            var warehouses = (await Stores.GetWarehousesAsync())
                .Where(w => w.IsActive)
                .OrderBy(w => w.BranchName).ThenBy(w => w.Name)
                .ToList();
            _rows = warehouses.Select(w =>
            {
                // If Current lists one warehouse more than once, only the first entry is used; a
                // warehouse with no entry gets a null policy id and empty limits.
                var current = Current.FirstOrDefault(c => c.WarehouseId == w.Id);
                return new Row
                {
                    WarehouseId = w.Id,
                    PolicyId = current?.PolicyId,
                    Name = w.Name,
                    Branch = w.BranchName,
                    Min = current?.Min,
                    Max = current?.Max,
                };
            }).ToList();
        }
        catch (ApiException ex) { _error = ex.Message; _rows = new List<Row>(); }
    }

    private void Accept()
    {
        // A row is flagged only when both bounds are set and the max is below the min, as with min
        // 10 and max 5; a row with either bound empty always passes.
        var invalid = _rows!.FirstOrDefault(r => r.Min is { } min && r.Max is { } max && max < min);
        if (invalid is not null) { _error = $"En {invalid.Name} el máximo es menor que el mínimo."; return; }
        // Every row goes back, including those left empty.
        MudDialog.Close(DialogResult.Ok(_rows!.Select(r =>
            new WarehouseLimit(r.WarehouseId, r.PolicyId, r.Min, r.Max)).ToList()));
    }

    public sealed record WarehouseLimit(Guid WarehouseId, Guid? PolicyId, decimal? Min, decimal? Max);

    /// <summary>
    /// The ids are fixed when the row is built, while Min and Max have setters so the dialog's
    /// fields can change them.
    /// </summary>
    private sealed class Row
    {
        public Guid WarehouseId { get; init; }
        public Guid? PolicyId { get; init; }
        public string Name { get; init; } = "";
        public string Branch { get; init; } = "";
        public decimal? Min { get; set; }
        public decimal? Max { get; set; }
    }
}
