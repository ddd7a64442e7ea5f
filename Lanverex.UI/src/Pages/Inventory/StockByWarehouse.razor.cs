/*
 * Shows a product-by-warehouse stock matrix with server-side paging and exports it. On first load,
 * branches, categories and one probe row of the matrix are fetched together; the warehouse list
 * from that probe becomes the grid's dynamic columns. Filter changes write a field and ask the
 * grid to reload through LoadAsync, which passes the current filters to the inventory client. A
 * branch change instead refetches the warehouse columns, and the grid is keyed on the branch so it
 * is rebuilt with them. Export pages through the whole filtered matrix with the same filters and
 * builds one numeric column per warehouse.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// B.2 — Existencias por Sede/Bodega: filas = productos, columnas = bodegas.
[RequirePermission("inventory.view", "inventory.other-warehouses")]
[Route("/inventario/existencias")]
public class StockByWarehouse : ComponentBase
{
    private const string Title = "Existencias por bodega";

    /// <summary>
    /// SVG path markup handed to the search field as its start adornment icon.
    /// </summary>
    private const string SearchIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private ICatalogClient Catalog { get; set; } = default!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = default!;

    /// <summary>
    /// Set by the component reference capture in RenderGrid; stays null until the grid has first
    /// rendered, which Set relies on.
    /// </summary>
    private MudDataGrid<StockMatrixRowDto>? _grid;
    /// <summary>
    /// Column headers for the grid, in server order; each row's Quantities list is read by position
    /// against this list.
    /// </summary>
    private IReadOnlyList<StockByWarehouseDto> _warehouses = [];
    private IReadOnlyList<BranchDto> _branches = [];
    private IReadOnlyList<CategoryDto> _categories = [];

    private string? _search;
    private Guid? _branch;
    private Guid? _category;
    /// <summary>
    /// Starts true, so the first grid load and any export omit products without stock until the
    /// switch is turned off.
    /// </summary>
    private bool _onlyWithStock = true;
    /// <summary>
    /// Stays false until the warehouse columns are known, and RenderGrid is skipped until then, so
    /// the grid never starts with a wrong column set.
    /// </summary>
    private bool _columnsReady;

    /// <summary>
    /// Either permission is enough to see the toolbar and the grid.
    /// </summary>
    private bool CanSee => Session.Has("inventory.view") || Session.Has("inventory.other-warehouses");

    protected override async Task OnInitializedAsync()
    {
        if (!CanSee) return;

        // Holders of inventory.other-warehouses get every branch; others get only their own.
        var branches = Session.Has("inventory.other-warehouses")
            ? Stores.GetBranchesAsync()
            : Stores.GetMyBranchesAsync();

        // The three requests start before any await, so they run concurrently.
        var categories = Catalog.GetCategoriesAsync();
        // Offset 0 with a page size of 1 only retrieves the Warehouses list for the columns;
        // _branch is still null here, so this covers every visible branch.
        var columns = Inventory.GetStockMatrixAsync(null, null, _branch, false, 0, 1);

        try
        {
            // WhenAll rethrows only the first failure, so each task is checked on its own below.
            // Exceptions other than ApiException are not caught and propagate.
            await Task.WhenAll(branches, categories, columns);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }

        // Partial success still fills the filters: if categories fail, the branch select can still
        // appear.
        if (branches.IsCompletedSuccessfully)
            _branches = branches.Result.Where(b => b.IsActive).OrderBy(b => b.Name).ToList();

        if (categories.IsCompletedSuccessfully)
            _categories = [.. categories.Result.OrderBy(c => c.Name)];

        // Columns count as ready only when all three calls succeeded; otherwise the page shows the
        // toolbar without a grid.
        if (branches.IsCompletedSuccessfully && categories.IsCompletedSuccessfully
            && columns.IsCompletedSuccessfully)
        {
            _warehouses = columns.Result.Warehouses;
            _columnsReady = true;
        }
    }

    /// Las bodegas visibles dependen de la sede: la sede trae las suyas, el
    /// supervisor las de todas. Se recargan al cambiar el filtro.
    private async Task LoadColumnsAsync()
    {
        // Unlike the initial load, errors here are not caught; SetBranchAsync handles them.
        var page = await Inventory.GetStockMatrixAsync(null, null, _branch, false, 0, 1);
        _warehouses = page.Warehouses;
        _columnsReady = true;
    }

    private async Task SetBranchAsync(Guid? branch)
    {
        // The previous value is kept so a failed column load does not leave a branch filter that
        // does not match the current columns.
        var previous = _branch;
        _branch = branch;

        try
        {
            // No ReloadServerData call is needed: RenderGrid keys the grid on _branch, so the next
            // render builds a new grid instance with the new columns.
            await LoadColumnsAsync();
        }
        catch (ApiException ex)
        {
            _branch = previous;
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// Con una sede elegida, o con una sola sede, basta el nombre de la bodega.
    /// Si no, una sede con una sola bodega se titula con la sede y, si tiene
    /// varias, se arma "Bodega · Sede".
    private string ColumnTitle(StockByWarehouseDto w)
    {
        // With a branch selected, or with fewer than two branches loaded, every column belongs to
        // one branch and the warehouse name alone is unambiguous.
        if (_branch is not null || _branches.Count < 2) return w.Warehouse;

        // The count is taken over _warehouses. For example, with no branch filter and warehouses
        // Central (branch A), Norte (branch B) and Sur (branch B), Central is titled "A", and
        // Norte becomes "Norte · B".
        var sameBranch = _warehouses.Count(x => x.BranchId == w.BranchId);
        return sameBranch != 1 ? $"{w.Warehouse} · {w.Branch}" : w.Branch;
    }

    private async Task<GridData<StockMatrixRowDto>> LoadAsync(
        GridState<StockMatrixRowDto> state, CancellationToken ct)
    {
        try
        {
            // Paging is converted to an offset. Page 2 (zero-based) at 50 rows per page asks for
            // rows from offset 100, taking 50.
            var page = await Inventory.GetStockMatrixAsync(
                _search, _category, _branch, _onlyWithStock,
                state.Page * state.PageSize, state.PageSize, ct);

            return new GridData<StockMatrixRowDto> { Items = page.Rows, TotalItems = page.Total };
        }
        catch (ApiException ex)
        {
            // On failure the grid receives an empty page, so it shows its no-records content
            // rather than an error.
            Snackbar.Add(ex.Message, Severity.Error);
            return new GridData<StockMatrixRowDto> { Items = [], TotalItems = 0 };
        }
    }

    /// <summary>
    /// Used by every filter except the branch filter: it applies the field change, then reloads the
    /// grid. Before the grid exists it only applies the change.
    /// </summary>
    private Task Set(Action change)
    {
        change();
        return _grid?.ReloadServerData() ?? Task.CompletedTask;
    }

    /// Toda la matriz, página a página; las columnas de bodega salen de la
    /// última respuesta.
    private async Task<ExportRequest?> BuildExportAsync(ExportFormat format)
    {
        try
        {
            var rows = new List<StockMatrixRowDto>();
            StockMatrixDto page;
            do
            {
                // The offset is the number of rows already collected, at 500 per request. With a
                // Total of 1200, requests go out at 0, 500 and 1000, and the loop ends at 1200
                // rows.
                page = await Inventory.GetStockMatrixAsync(
                    _search, _category, _branch, _onlyWithStock, rows.Count, 500);
                rows.AddRange(page.Rows);
            }
            while (rows.Count < page.Total && page.Rows.Count > 0);

            // Numbers are written with invariant culture so the export does not depend on the
            // user's locale decimal separator.
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            var columns = new List<ExportColumn>
            {
                new("Código", ExportColumnKind.Text),
                new("Producto", ExportColumnKind.Text),
                new("Categoría", ExportColumnKind.Text),
            };
            // Titles are built with ColumnTitle, but the warehouses come from the last export
            // response rather than from the grid's columns.
            columns.AddRange(page.Warehouses.Select(w =>
                new ExportColumn(ColumnTitle(w), ExportColumnKind.Number)));
            // Unlike the grid, the export always includes Total, even with a single warehouse.
            columns.Add(new ExportColumn("Total", ExportColumnKind.Number));
            columns.Add(new ExportColumn("Valor", ExportColumnKind.Money));

            // Each row follows the column layout: three text cells, one quantity per warehouse in
            // the same order, then total and value.
            var data = rows.Select(r => (IReadOnlyList<string>)[r.Code, r.Name, r.Category,
                .. r.Quantities.Select(q => q.ToString(inv)),
                r.Total.ToString(inv), r.Value.ToString(inv)]).ToList();

            var subtitle = new List<string>();
            if (_branch is { } branch)
                subtitle.Add($"Sede: {_branches.FirstOrDefault(x => x.Id == branch)?.Name}");
            if (_category is { } category)
                subtitle.Add($"Categoría: {_categories.FirstOrDefault(x => x.Id == category)?.Name}");
            if (_onlyWithStock) subtitle.Add("Solo con existencia");

            return new ExportRequest(format, Title, columns, data, subtitle);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // A null result means no export request was built; the error is already shown in the
            // snackbar.
            return null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The brand head and page header, including the export button, render even without
        // permission; only the toolbar and grid depend on CanSee.
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Subtitle", "Cuánto hay de cada producto en cada bodega y sede.");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<ExportButton>(6);
            header.AddComponentParameter(7, "Build", (Func<ExportFormat, Task<ExportRequest?>>)BuildExportAsync);
            header.CloseComponent();
        }));
        builder.CloseComponent();

        if (!CanSee) return;

        RenderToolbar(builder);

        // The grid's columns come from _warehouses, so it waits for the first column load.
        if (_columnsReady)
            RenderGrid(builder);
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "nx-toolbar");

        builder.OpenComponent<MudTextField<string>>(12);
        builder.AddComponentParameter(13, "Value", _search);
        // Typed text reaches Set only after the 350 ms debounce, so each pause triggers one grid
        // reload rather than one per keystroke.
        builder.AddComponentParameter(14, "ValueChanged",
            EventCallback.Factory.Create<string>(this, v => Set(() => _search = v)));
        builder.AddComponentParameter(15, "DebounceInterval", 350d);
        builder.AddComponentParameter(16, "Placeholder", "Buscar por nombre, código o código de barras");
        builder.AddComponentParameter(17, "Adornment", Adornment.Start);
        builder.AddComponentParameter(18, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(19, "Variant", Variant.Outlined);
        builder.AddComponentParameter(20, "Margin", Margin.Dense);
        builder.AddComponentParameter(21, "Clearable", true);
        builder.AddComponentParameter(22, "Class", "grow");
        builder.CloseComponent();

        // With only one branch available, the selector is not shown and _branch stays null.
        if (_branches.Count > 1)
        {
            builder.OpenComponent<MudSelect<Guid?>>(23);
            builder.AddComponentParameter(24, "Value", _branch);
            builder.AddComponentParameter(25, "ValueChanged",
                EventCallback.Factory.Create<Guid?>(this, SetBranchAsync));
            builder.AddComponentParameter(26, "Label", "Sede");
            builder.AddComponentParameter(27, "Variant", Variant.Outlined);
            builder.AddComponentParameter(28, "Margin", Margin.Dense);
            builder.AddComponentParameter(29, "Clearable", true);
            builder.AddComponentParameter(30, "Placeholder", "Todas");
            builder.AddComponentParameter(31, "Style", "max-width:220px");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(items =>
            {
                // The same sequence numbers are reused for each item; that is valid because they
                // mark a source position inside the loop, not a unique item.
                foreach (var branch in _branches)
                {
                    items.OpenComponent<MudSelectItem<Guid?>>(33);
                    items.AddComponentParameter(34, "Value", (Guid?)branch.Id);
                    items.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, branch.Name)));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSelect<Guid?>>(37);
        builder.AddComponentParameter(38, "Value", _category);
        // Clearing sets null, which removes the category filter.
        builder.AddComponentParameter(39, "ValueChanged",
            EventCallback.Factory.Create<Guid?>(this, v => Set(() => _category = v)));
        builder.AddComponentParameter(40, "Label", "Categoría");
        builder.AddComponentParameter(41, "Variant", Variant.Outlined);
        builder.AddComponentParameter(42, "Margin", Margin.Dense);
        builder.AddComponentParameter(43, "Clearable", true);
        builder.AddComponentParameter(44, "Style", "max-width:220px");
        builder.AddAttribute(45, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var category in _categories)
            {
                items.OpenComponent<MudSelectItem<Guid?>>(46);
                items.AddComponentParameter(47, "Value", (Guid?)category.Id);
                items.AddAttribute(48, "ChildContent", (RenderFragment)(text => text.AddContent(49, category.Name)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudSwitch<bool>>(50);
        builder.AddComponentParameter(51, "Value", _onlyWithStock);
        builder.AddComponentParameter(52, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, v => Set(() => _onlyWithStock = v)));
        builder.AddComponentParameter(53, "Color", Color.Primary);
        builder.AddComponentParameter(54, "Label", "Solo con existencia");
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderGrid(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDataGrid<StockMatrixRowDto>>(60);
        builder.AddComponentParameter(61, "ServerData",
            (Func<GridState<StockMatrixRowDto>, CancellationToken, Task<GridData<StockMatrixRowDto>>>)LoadAsync);
        builder.AddComponentParameter(62, "Hover", true);
        builder.AddComponentParameter(63, "Dense", true);
        builder.AddComponentParameter(64, "Elevation", 0);
        builder.AddComponentParameter(65, "Class", "nx-grid");
        builder.AddComponentParameter(66, "RowsPerPage", 50);
        builder.AddAttribute(67, "Columns", (RenderFragment)RenderColumns);
        builder.AddAttribute(68, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(69);
            empty.AddComponentParameter(70, "Class", "pa-6");
            empty.AddAttribute(71, "ChildContent",
                (RenderFragment)(text => text.AddContent(72, "No hay productos con esos filtros.")));
            empty.CloseComponent();
        }));
        builder.AddAttribute(73, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudDataGridPager<StockMatrixRowDto>>(74);
            pager.AddComponentParameter(75, "PageSizeOptions", new[] { 25, 50, 100, 200 });
            pager.AddComponentParameter(76, "InfoFormat", "{first_item}-{last_item} de {all_items}");
            pager.AddComponentParameter(77, "RowsPerPageString", "Filas por página:");
            pager.CloseComponent();
        }));
        // The key is the selected branch, so a branch change makes Blazor discard and recreate the
        // grid. The new instance gets the column set and paging that match the new warehouses.
        builder.SetKey(_branch);
        // The captured reference is what Set uses to call ReloadServerData.
        builder.AddComponentReferenceCapture(78, grid => _grid = (MudDataGrid<StockMatrixRowDto>)grid);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<PropertyColumn<StockMatrixRowDto, string>>(80);
        columns.AddComponentParameter(81, "Property", (Expression<Func<StockMatrixRowDto, string>>)(r => r.Code));
        columns.AddComponentParameter(82, "Title", "Código");
        columns.AddComponentParameter(83, "Sortable", (bool?)false);
        columns.CloseComponent();

        columns.OpenComponent<PropertyColumn<StockMatrixRowDto, string>>(84);
        columns.AddComponentParameter(85, "Property", (Expression<Func<StockMatrixRowDto, string>>)(r => r.Name));
        columns.AddComponentParameter(86, "Title", "Producto");
        columns.AddComponentParameter(87, "Sortable", (bool?)false);
        // Shows the name with the category under it in smaller muted text; the second line is
        // omitted when Category is null.
        columns.AddAttribute(88, "CellTemplate", (RenderFragment<CellContext<StockMatrixRowDto>>)(context => cell =>
        {
            cell.OpenElement(89, "div");
            cell.AddContent(90, context.Item.Name);
            cell.CloseElement();

            if (context.Item.Category is { } category)
            {
                cell.OpenElement(91, "div");
                cell.AddAttribute(92, "class", "nx-text-muted");
                cell.AddAttribute(93, "style", "font-size:.75rem");
                cell.AddContent(94, category);
                cell.CloseElement();
            }
        }));
        columns.CloseComponent();

        for (var i = 0; i < _warehouses.Count; i++)
        {
            // A per-iteration copy is needed because the cell lambda runs later; capturing i
            // directly would give every column the final loop value.
            var index = i;
            var warehouse = _warehouses[index];

            columns.OpenComponent<TemplateColumn<StockMatrixRowDto>>(95);
            columns.AddComponentParameter(96, "Title", ColumnTitle(warehouse));
            columns.AddComponentParameter(97, "Sortable", (bool?)false);
            columns.AddComponentParameter(98, "HeaderClass", "nx-col-wh");
            columns.AddComponentParameter(99, "CellClass", "nx-col-wh");
            columns.AddAttribute(100, "CellTemplate", (RenderFragment<CellContext<StockMatrixRowDto>>)(context => cell =>
            {
                // A row with fewer quantities than there are columns gets 0 for the missing ones
                // through ElementAtOrDefault, which shows as out of stock.
                var quantity = context.Item.Quantities.ElementAtOrDefault(index);
                cell.OpenElement(101, "span");
                // Zero and negative quantities both get the "out" class; anything above zero gets
                // "ok".
                cell.AddAttribute(102, "class", "nx-stock " + (quantity <= 0 ? "out" : "ok"));
                cell.AddContent(103, PosState.Qty(quantity));
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }

        // The Total column appears only when there is more than one warehouse column.
        if (_warehouses.Count > 1)
        {
            columns.OpenComponent<TemplateColumn<StockMatrixRowDto>>(104);
            columns.AddComponentParameter(105, "Title", "Total");
            columns.AddComponentParameter(106, "Sortable", (bool?)false);
            columns.AddComponentParameter(107, "HeaderClass", "nx-col-num nx-col-sep");
            columns.AddComponentParameter(108, "CellClass", "nx-col-num nx-col-sep");
            columns.AddAttribute(109, "CellTemplate", (RenderFragment<CellContext<StockMatrixRowDto>>)(context => cell =>
            {
                cell.OpenElement(110, "strong");
                // The total is followed by the row's unit, which the per-warehouse cells do not
                // show.
                cell.AddContent(111, PosState.Qty(context.Item.Total));
                cell.AddContent(112, " ");
                cell.AddContent(113, context.Item.Unit);
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }

        columns.OpenComponent<TemplateColumn<StockMatrixRowDto>>(114);
        columns.AddComponentParameter(115, "Title", "Valor");
        columns.AddComponentParameter(116, "Sortable", (bool?)false);
        columns.AddComponentParameter(117, "HeaderClass", "nx-col-num");
        columns.AddComponentParameter(118, "CellClass", "nx-col-num");
        columns.AddAttribute(119, "CellTemplate", (RenderFragment<CellContext<StockMatrixRowDto>>)(context => cell =>
        {
            cell.OpenElement(120, "span");
            cell.AddAttribute(121, "class", "nx-money");
            // The value is formatted through PosState.Money, so currency formatting matches the
            // point-of-sale screens that use the same helper.
            cell.AddContent(122, PosState.Money(context.Item.Value));
            cell.CloseElement();
        }));
        columns.CloseComponent();
    }
}
