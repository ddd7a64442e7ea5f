/*
 * A modal dialog that assigns each product category to a station. When the retail settings say
 * kitchen output is Both, it also lets the user pick how each category comes out. On
 * initialization it loads the category rows and the settings through the two injected clients. The
 * select and segmented controls write straight into each Row. SaveAsync turns every row into a
 * CategoryStationInput, sends them all in one call, and closes the dialog with a true result only
 * if that call succeeds. The render tree is built by hand with fixed sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>Asignación de cocinas por categoría (modal).</summary>
public class CategoryStationsDialog : ComponentBase
{
    /// <summary>
    /// Cascaded dialog instance; Cancel and a successful save both go through it.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;
    /// <summary>
    /// May include inactive stations; the select offers only those with IsActive set.
    /// </summary>
    [Parameter]
    public IReadOnlyList<StationDto> Stations { get; set; } = Array.Empty<StationDto>();

    [Inject]
    private IPosExtrasClient Extras { get; set; } = null!;
    [Inject]
    private IRestaurantClient Rest { get; set; } = null!;

    /// <summary>
    /// True only when the loaded KitchenOutput setting is Both; it decides whether each row shows
    /// the output selector.
    /// </summary>
    private bool _both;
    /// <summary>
    /// Null while loading, which shows the progress bar and disables Save; an empty list after a
    /// failed load shows the "no categories" message instead.
    /// </summary>
    private List<Row>? _rows;
    private string? _error;
    private bool _busy;

    /// <summary>
    /// Editable copy of one category. Name and product count are fixed, while StationId and Output
    /// change as the user edits.
    /// </summary>
    private sealed class Row
    {
        public Row(CategoryStationDto c)
        {
            CategoryId = c.CategoryId;
            Name = c.Name;
            Products = c.Products;
            StationId = c.StationId;
            // The starting output is derived from the loaded category by RestaurantUi.OutputOf.
            Output = RestaurantUi.OutputOf(c);
        }

        public Guid CategoryId { get; }
        public string Name { get; }
        public int Products { get; }
        public Guid? StationId { get; set; }
        public CategoryOutput Output { get; set; }
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Rows load before settings. If only the settings call fails, the rows stay and _both
            // stays false, so the output selectors are hidden.
            var items = await Rest.GetCategoryStationsAsync();
            _rows = items.Select(c => new Row(c)).ToList();

            var prefs = await Extras.GetRetailSettingsAsync();
            _both = prefs.KitchenOutput == KitchenOutputKind.Both;
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            // The ??= keeps rows already loaded and only fills in an empty list when the first
            // call failed, so rendering leaves the loading state either way.
            _rows ??= new List<Row>();
        }
    }

    private async Task SaveAsync()
    {
        // Disables Save while the request runs, so it cannot be submitted twice.
        _busy = true;
        try
        {
            // Output maps onto two flags. PrintOnly gives HiddenFromKitchen true, ScreenOnly gives
            // NoPrint true, and any other value leaves both false. When _both is false, each row's
            // loaded Output is sent back unchanged.
            var items = _rows!.Select(r => new CategoryStationInput(
                r.CategoryId, r.StationId,
                HiddenFromKitchen: r.Output == CategoryOutput.PrintOnly,
                NoPrint: r.Output == CategoryOutput.ScreenOnly)).ToList();

            await Rest.SaveCategoryStationsAsync(items);
            // Reached only when the save call does not throw; on an ApiException the dialog stays
            // open and shows the message.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            // Runs after success or failure, so Save is enabled again either way.
            _busy = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DirtyGuard>(2);
            content.CloseComponent();

            if (_rows == null)
            {
                content.OpenComponent<MudProgressLinear>(3);
                content.AddComponentParameter(4, "Indeterminate", true);
                content.CloseComponent();
            }
            else if (_rows.Count == 0)
            {
                content.OpenComponent<MudText>(5);
                content.AddComponentParameter(6, "Class", "nx-text-muted");
                content.AddAttribute(7, "ChildContent", (RenderFragment)(text =>
                    text.AddMarkupContent(8, "No hay categorías activas. Créelas en Inventario › Categorías.")));
                content.CloseComponent();
            }
            else
            {
                content.OpenElement(9, "div");
                content.AddAttribute(10, "class", "nx-cat-stations");
                // Each iteration reuses sequence numbers 11–43, and Blazor matches the repeated
                // rows by position.
                foreach (var row in _rows)
                {
                    content.OpenElement(11, "div");
                    content.AddAttribute(12, "class", "nx-cat-station-row");

                    content.OpenElement(13, "div");
                    content.AddAttribute(14, "class", "name");
                    content.OpenElement(15, "b");
                    content.AddContent(16, row.Name);
                    content.CloseElement();
                    content.OpenElement(17, "small");
                    content.AddAttribute(18, "class", "nx-text-muted");
                    content.AddContent(19, row.Products);
                    content.AddContent(20, " ");
                    // Singular only for exactly one, so 0 shows "0 productos" and 1 shows "1
                    // producto".
                    content.AddContent(21, row.Products == 1 ? "producto" : "productos");
                    content.CloseElement();
                    content.CloseElement();

                    content.OpenComponent<MudSelect<Guid?>>(23);
                    content.AddComponentParameter(24, "Variant", Variant.Outlined);
                    content.AddComponentParameter(25, "Margin", Margin.Dense);
                    content.AddComponentParameter(26, "Label", "Estación");
                    content.AddComponentParameter(27, "Dense", true);
                    content.AddComponentParameter(28, "Value", row.StationId);
                    content.AddComponentParameter(29, "ValueChanged",
                        EventCallback.Factory.Create<Guid?>(this, value => row.StationId = value));
                    content.AddAttribute(30, "ChildContent", (RenderFragment)(options =>
                    {
                        options.OpenComponent<MudSelectItem<Guid?>>(31);
                        // The null entry ("Ninguna") means no station, and it is sent as a null
                        // StationId on save.
                        options.AddComponentParameter(32, "Value", null);
                        options.AddAttribute(33, "ChildContent", (RenderFragment)(item => item.AddContent(34, "Ninguna")));
                        options.CloseComponent();

                        foreach (var s in Stations.Where(st => st.IsActive))
                        {
                            options.OpenComponent<MudSelectItem<Guid?>>(35);
                            options.AddComponentParameter(36, "Value", (Guid?)s.Id);
                            options.AddAttribute(37, "ChildContent", (RenderFragment)(item => item.AddContent(38, s.Name)));
                            options.CloseComponent();
                        }
                    }));
                    content.CloseComponent();

                    // The output selector appears only when the loaded setting is Both.
                    if (_both)
                    {
                        content.OpenComponent<NxSegmented<CategoryOutput>>(39);
                        content.AddComponentParameter(40, "Items", RestaurantUi.CategoryOutputs);
                        content.AddComponentParameter(41, "Label", "Por dónde sale " + row.Name);
                        content.AddComponentParameter(42, "Value", row.Output);
                        content.AddComponentParameter(43, "ValueChanged",
                            EventCallback.Factory.Create<CategoryOutput>(this, value => row.Output = value));
                        content.CloseComponent();
                    }

                    content.CloseElement();
                }
                content.CloseElement();
            }

            content.OpenComponent<ErrorNotice>(44);
            // Shows the last load or save error, kept across renders until it is overwritten.
            content.AddComponentParameter(45, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(46, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(47);
            actions.AddComponentParameter(48, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(49, "ChildContent", (RenderFragment)(label => label.AddContent(50, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(52);
            actions.AddComponentParameter(53, "Variant", Variant.Filled);
            actions.AddComponentParameter(54, "Color", Color.Primary);
            // Stays disabled while loading (_rows null) or while a save is in progress.
            actions.AddComponentParameter(55, "Disabled", _busy || _rows == null);
            actions.AddComponentParameter(56, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(57, "ChildContent", (RenderFragment)(label => label.AddContent(58, "Guardar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
