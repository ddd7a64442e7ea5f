using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

/// <summary>
/// La selección de las unidades, serie por serie, sobre una línea que las lleva
/// (un teléfono, un equipo). Se elige de las que están disponibles para el producto
/// de la línea; una que ya está en otra línea del mismo borrador no se ofrece.
/// </summary>
public class SerialsPanel : ComponentBase
{
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;
    [Inject] private PosState State { get; set; } = null!;

    private string? _error;
    private IReadOnlyList<SerialDto>? _available;

    /// <summary>La línea que se abrió (o la que se quedó sin sus series).</summary>
    private DraftLineDto? Line => State.SelectedLine is { RequiresSerials: true } l ? l : State.LineMissingSerials;

    /// <summary>Las ofrecidas, sin las que ya llevan otra línea del borrador.</summary>
    private IReadOnlyList<SerialsPicker.Option>? Choices
    {
        get
        {
            // This is null while loading, as distinct from an empty list after a failure or when
            // nothing is in stock.
            if (_available is null) return null;
            // The current line's own serials are left out of the exclusion so they stay
            // selectable. A missing draft, or a line without serials, excludes nothing.
            var usedElsewhere = State.Draft?.Lines.Where(l => l.Id != Line?.Id).SelectMany(l => l.Serials ?? Array.Empty<string>()).ToHashSet()
                                ?? new HashSet<string>();
            return _available.Where(s => !usedElsewhere.Contains(s.Serial))
                             .Select(s => new SerialsPicker.Option(s.Serial, s.Warehouse)).ToList();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders when neither line applies.
        if (Line is not { } line) return;
        builder.OpenComponent<SerialsPicker>(0);
        builder.AddComponentParameter(1, "Subtitle", line.Name);
        builder.AddComponentParameter(2, "Available", Choices);
        builder.AddComponentParameter(3, "Initial", line.Serials ?? Array.Empty<string>());
        builder.AddComponentParameter(4, "Busy", State.Busy);
        builder.AddComponentParameter(5, "Error", _error);
        builder.AddComponentParameter(6, "OnSave", EventCallback.Factory.Create<List<string>>(this, SaveAsync));
        builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        if (Line is not { } line) return;
        try
        {
            var all = await Inventory.FindSerialsAsync("", line.ProductId);
            // Only units in the Available status are offered, and the product's other serials are
            // dropped.
            _available = all.Where(s => s.Status == SerialState.InStock).ToList();
        }
        catch (ApiException ex) { _error = ex.Message; _available = Array.Empty<SerialDto>(); }
    }

    private async Task SaveAsync(List<string> serials)
    {
        if (Line is not { } line) return;
        // The panel stays open when saving fails.
        if (await State.SetSerialsAsync(line.Id, serials)) State.Close();
    }
}
