/*
 * Shows and manages batch production for recipes. On first load, if the session holds the
 * "inventory.production" permission, it fetches the voided production ids and the batches in the
 * chosen date range. It renders them in a grid with one column per batch field. "Nueva producción"
 * fetches the producible preparations, opens the production dialog and reloads after a saved
 * batch. The per-row button runs the shared voiding flow and reloads. `_busy` is shared between
 * loading and rendering, so the grid shows a spinner and the new button is disabled while a load
 * is in progress.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Producción por lotes: hacer una tanda de una preparación. Esta hoja invoca el diálogo de
/// producción y lista el historial de tandas.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/inventario/produccion")]
[RequirePermission("inventory.production")]
public class ProductionPage : ComponentBase
{
    /// <summary>
    /// Inline SVG path markup, passed as the icon value of the new, refresh and void buttons.
    /// </summary>
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.35-7.1 7.02C3.52 15.91 7.27 20 12 20c3.19 0 5.93-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.430-3.84 3.97-6.8 3.31-2.22-.49-4.01-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>";
    private const string BlockIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>";

    [Inject] private TerminalRegister Terminal { get; set; } = default!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    [Inject] private IVoidClient Voids { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IProductionClient Production { get; set; } = default!;

    /// <summary>
    /// The default period is today and the 29 days before it, 30 days in all. For example, if today
    /// is the 30th, the range starts on the 1st.
    /// </summary>
    private DateRange _range = new(DateTime.Today.AddDays(-29), DateTime.Today);
    private IReadOnlyList<ProductionDto> _list = Array.Empty<ProductionDto>();
    /// <summary>
    /// Ids of batches already voided. The last grid column checks each row against this set to
    /// choose between the "Anulada" chip and the void button.
    /// </summary>
    private HashSet<Guid> _voided = new();
    /// <summary>
    /// Set only inside `LoadAsync`. It drives the grid's Loading state and the Disabled state of
    /// the new button.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Without the permission nothing is fetched, and the render tree stops after the header, so
    /// the grid never shows the empty list.
    /// </summary>
    protected override Task OnInitializedAsync() => Session.Has("inventory.production") ? LoadAsync() : Task.CompletedTask;

    private async Task LoadAsync()
    {
        // `_busy` is set before the first await, so the render that happens during the await
        // already shows the loading state.
        _busy = true;
        try
        {
            // The void list is fetched first so the chips match the rows. If it fails with an
            // `ApiException`, the previous `_voided` set is kept silently and the batch list still
            // loads.
            var voids = await Voids.GetVoidsAsync(VoidKind.Production);
            _voided = voids.Select(x => x.DocumentId).ToHashSet();
        }
        catch (ApiException) { }
        try
        {
            // A null start or end in the picker falls back to today, so a half-cleared range still
            // makes a valid one-day-or-longer query.
            _list = await Production.GetProductionsAsync(
                DateOnly.FromDateTime(_range.Start ?? DateTime.Today),
                DateOnly.FromDateTime(_range.End ?? DateTime.Today));
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Anula una tanda.
    /// </summary>
    private async Task VoidAsync(ProductionDto p)
    {
        // The shared flow gets the dialog, supervisor prompt, void client, snackbar and terminal,
        // plus the document kind, id, number and the permission to check.
        var done = await DocumentVoiding.VoidAsync(
            Dialogs, Supervisor, Voids, Snackbar, Terminal,
            VoidKind.Production, p.Id, p.Number, "inventory.production");
        // A null result means the void did not happen, so the grid is left as it is. Otherwise the
        // reload refreshes `_voided` and the row switches to the chip.
        if (done is null) return;
        await LoadAsync();
    }

    private async Task NewAsync()
    {
        IReadOnlyList<ProducibleDto> producibles;
        // If the producibles cannot be fetched, the error is shown and no dialog opens.
        try { producibles = await Production.GetProduciblesAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); return; }

        // With no producible preparations the dialog would have nothing to offer, so the user is
        // told where to enable batch production instead.
        if (producibles.Count == 0)
        {
            Snackbar.Add("No hay preparaciones que se produzcan por lotes. Márquelo en la receta de la preparación (ficha del producto).",
                Severity.Info);
            return;
        }

        var dialog = await Dialogs.ShowAsync<ProduceDialog>("Nueva producción",
            new DialogParameters<ProduceDialog> { { x => x.Producibles, producibles } },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        // A null or canceled result ends the flow without a reload.
        var result = await dialog.Result;
        if (result is null || result.Canceled) return;

        // Only a `ProductionDto` in the result counts as a saved batch. Any other data type is
        // ignored, with no message and no reload.
        if (result.Data is ProductionDto done)
        {
            Snackbar.Add($"Producción {done.Number}: {PosState.Qty(done.Quantity)} {done.Unit} de {done.ProductName}.",
                Severity.Success);
            await LoadAsync();
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals per call site, as the render tree diffing needs. The
    /// column helpers wrap each column in a region so their inner numbers can restart at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Producción por lotes");
        builder.CloseComponent();

        // The header is rendered before the permission check, so it appears even for sessions
        // without the permission.
        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Producción por lotes");
        builder.AddComponentParameter(4, "Subtitle", "Preparaciones hechas con sus insumos.");
        builder.AddComponentParameter(5, "Permission", "inventory.production");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudButton>(7);
            header.AddComponentParameter(8, "Variant", Variant.Filled);
            header.AddComponentParameter(9, "Color", Color.Primary);
            header.AddComponentParameter(10, "StartIcon", AddIcon);
            header.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NewAsync));
            // The button is disabled while a load is running.
            header.AddComponentParameter(12, "Disabled", _busy);
            header.AddAttribute(13, "ChildContent", (RenderFragment)(b => b.AddContent(14, "Nueva producción")));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // Sessions without the permission see only the header. The toolbar and grid are skipped.
        if (!Session.Has("inventory.production")) return;

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "nx-toolbar");
        builder.OpenComponent<MudDateRangePicker>(22);
        builder.AddComponentParameter(23, "Label", "Periodo");
        builder.AddComponentParameter(24, "Variant", Variant.Outlined);
        builder.AddComponentParameter(25, "Margin", Margin.Dense);
        builder.AddComponentParameter(26, "DateFormat", "dd/MM/yyyy");
        // Picking a new period only updates `_range`. Nothing is fetched until "Consultar" calls
        // `LoadAsync`.
        builder.AddComponentParameter(28, "DateRange", _range);
        builder.AddComponentParameter(29, "DateRangeChanged",
            EventCallback.Factory.Create<DateRange>(this, value => _range = value));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(30);
        builder.AddComponentParameter(31, "Variant", Variant.Outlined);
        builder.AddComponentParameter(32, "StartIcon", RefreshIcon);
        builder.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(b => b.AddContent(35, "Consultar")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudDataGrid<ProductionDto>>(40);
        builder.AddComponentParameter(41, "Items", _list);
        builder.AddComponentParameter(42, "Loading", _busy);
        builder.AddComponentParameter(43, "Dense", true);
        builder.AddComponentParameter(44, "Hover", true);
        builder.AddComponentParameter(45, "Elevation", 0);
        builder.AddComponentParameter(46, "Class", "nx-grid");
        builder.AddAttribute(47, "Columns", (RenderFragment)(grid =>
        {
            AddPropertyColumn(grid, 50, p => p.Number, "Número");

            // `OccurredUtc` is converted with `BusinessTime` before formatting, and the time is
            // shown in 12-hour form with AM/PM.
            AddTemplateColumn(grid, 51, "Fecha", null, ctx => b =>
                b.AddContent(0, BusinessTime.ToBusinessTime(ctx.Item.OccurredUtc).ToString("dd/MM/yyyy h:mm tt")));

            AddTemplateColumn(grid, 52, "Preparación", null, ctx => b =>
            {
                b.OpenElement(0, "strong");
                b.AddContent(1, ctx.Item.ProductName);
                b.CloseElement();
                b.AddContent(2, " ");
                b.OpenElement(3, "span");
                b.AddAttribute(4, "class", "nx-text-muted");
                b.AddContent(5, ctx.Item.ProductCode);
                b.CloseElement();
            });

            // Batch counts and quantities go through `PosState.Qty`, and costs through
            // `PosState.Money`, so the grid matches the formatting of the success message.
            AddTemplateColumn(grid, 53, "Tandas", "text-align:right", ctx => b =>
                b.AddContent(0, PosState.Qty(ctx.Item.Batches)));

            AddTemplateColumn(grid, 54, "Producido", "text-align:right", ctx => b =>
            {
                b.AddContent(0, PosState.Qty(ctx.Item.Quantity));
                b.AddContent(1, " ");
                b.AddContent(2, ctx.Item.Unit);
            });

            AddTemplateColumn(grid, 55, "Costo", "text-align:right", ctx => b =>
                b.AddContent(0, PosState.Money(ctx.Item.TotalCost)));

            AddTemplateColumn(grid, 56, "Costo por unidad", "text-align:right", ctx => b =>
                b.AddContent(0, PosState.Money(ctx.Item.UnitCost)));

            // Inputs are listed as "name quantity unit" joined by commas. A batch with no inputs
            // shows an empty cell.
            AddTemplateColumn(grid, 57, "Insumos", null, ctx => b =>
            {
                b.OpenElement(0, "span");
                b.AddAttribute(1, "class", "nx-text-muted");
                b.AddContent(2, string.Join(", ",
                    ctx.Item.Inputs.Select(i => $"{i.Name} {PosState.Qty(i.Quantity)} {i.Unit}")));
                b.CloseElement();
            });

            AddPropertyColumn(grid, 58, p => p.User, "Quién");

            // This column has no title. A voided row gets the chip and returns early, so it never
            // gets a second void button.
            AddTemplateColumn(grid, 59, null, "text-align:right", ctx => b =>
            {
                if (_voided.Contains(ctx.Item.Id))
                {
                    b.OpenComponent<MudChip<string>>(0);
                    b.AddComponentParameter(1, "Size", (Size?)Size.Small);
                    b.AddComponentParameter(2, "Color", (Color?)Color.Error);
                    b.AddComponentParameter(3, "Variant", (Variant?)Variant.Outlined);
                    b.AddAttribute(4, "ChildContent", (RenderFragment)(c => c.AddContent(5, "Anulada")));
                    b.CloseComponent();
                    return;
                }

                b.OpenComponent<MudTooltip>(6);
                b.AddComponentParameter(7, "Text", "Anular");
                b.AddAttribute(8, "ChildContent", (RenderFragment)(t =>
                {
                    t.OpenComponent<MudIconButton>(9);
                    t.AddComponentParameter(10, "Icon", BlockIcon);
                    t.AddComponentParameter(11, "Size", Size.Small);
                    t.AddComponentParameter(12, "Color", Color.Error);
                    t.AddComponentParameter(13, "aria-label", "Anular " + ctx.Item.Number);
                    t.AddComponentParameter(14, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => VoidAsync(ctx.Item)));
                    t.CloseComponent();
                }));
                b.CloseComponent();
            });
        }));
        // Shown when the loaded list is empty. It points the user to the recipe setting that makes
        // a preparation producible.
        builder.AddAttribute(48, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(0);
            empty.AddComponentParameter(1, "Class", "pa-6");
            empty.AddAttribute(2, "ChildContent", (RenderFragment)(t =>
                t.AddContent(3, "No hay producciones en el periodo. Para producir, marque la receta de la preparación como «Se produce por lotes» en su ficha.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Takes an expression rather than a delegate, because `PropertyColumn` reads the property from
    /// it. It supports string-typed properties only.
    /// </summary>
    private static void AddPropertyColumn(RenderTreeBuilder builder, int sequence,
        System.Linq.Expressions.Expression<Func<ProductionDto, string>> property, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<PropertyColumn<ProductionDto, string>>(0);
        builder.AddComponentParameter(1, "Property", property);
        builder.AddComponentParameter(2, "Title", title);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// `Title` and `CellStyle` are added only when given, so a null leaves the column's own
    /// defaults in place. The cell template receives the row through `CellContext`.
    /// </summary>
    private static void AddTemplateColumn(RenderTreeBuilder builder, int sequence, string? title, string? cellStyle,
        RenderFragment<CellContext<ProductionDto>> cell)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TemplateColumn<ProductionDto>>(0);
        if (title is not null) builder.AddComponentParameter(1, "Title", title);
        if (cellStyle is not null) builder.AddComponentParameter(2, "CellStyle", cellStyle);
        builder.AddComponentParameter(3, "CellTemplate", cell);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
