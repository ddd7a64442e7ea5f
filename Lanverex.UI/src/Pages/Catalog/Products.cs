/*
 * Renders the product catalogue page as a hand-built Blazor render tree, with a row of indicator
 * cards, a search and filter bar, an optional filter panel and a server-paged MudDataGrid. Filter
 * fields hold the current choices, and each change goes through Set or WarehouseChanged, which
 * asks the grid to reload; the grid then calls LoadAsync, which sends every filter in one
 * ProductQuery. WithVariantsAsync then inserts the variants of each expanded template right under
 * it. The expand state lives in two id sets, one for normal browsing and one for while a search is
 * active. Dialogs for editing, import and deleted items refresh the grid and the indicators when
 * they close with a result.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Catalog;

/// <summary>
/// The page names both permissions; inside, CanEdit and CanCreate decide which actions and data
/// each user gets.
/// </summary>
[RequirePermission(new[] { "catalog.manage", "products.create" })]
[Route("/productos")]
public class Products : ComponentBase
{
    // All injected members are filled by the framework before OnInitializedAsync runs; the
    // default! initialisers only keep the compiler quiet until then.
    [Inject] Lanverex.Contracts.IStoreClient Stores { get; set; } = default!;
    [Inject] Lanverex.Contracts.ILabelScaleClient LabelScales { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] BrowserFiles Files { get; set; } = default!;
    [Inject] MudBlazor.ISnackbar Snackbar { get; set; } = default!;
    [Inject] MudBlazor.IDialogService Dialogs { get; set; } = default!;
    [Inject] ClientSession Session { get; set; } = default!;
    [Inject] Lanverex.Contracts.IInventoryClient Inventory { get; set; } = default!;
    [Inject] Lanverex.Contracts.ICatalogMasterClient Master { get; set; } = default!;
    [Inject] Lanverex.Contracts.ICatalogClient Catalog { get; set; } = default!;

    // Read from the query string; OnAfterRenderAsync opens the new-product form once when this
    // equals 1.
    [SupplyParameterFromQuery(Name = "nuevo")]
    public int? NewFromQuery { get; set; }

    // Lookup lists for the selects, empty until OnInitializedAsync succeeds and refreshed after
    // the edit dialog closes.
    IReadOnlyList<CategoryDto> _categories = [];
    IReadOnlyList<ProductBrandDto> _brands = [];
    IReadOnlyList<WarehouseDto> _warehouses = [];
    // Status starts at Active and has no clear option, so the list is always filtered by some
    // status.
    ProductStatusFilter _status = ProductStatusFilter.Active;
    // A null filter field means no filter; LoadAsync passes each field straight into ProductQuery.
    Guid? _category;
    Guid? _brand;
    Guid? _warehouse;
    ProductType? _kind;
    StockFilter? _stock;
    SellBy? _sellBy;
    bool? _lots, _serials, _quick, _track, _image, _onScale;
    // Set from the label-scale list and used by BoolFilters to decide whether the scale filter is
    // offered.
    bool _hasLabelScale;
    // Toggled by the "Más filtros" button; when true BuildRenderTree adds the filter panel.
    bool _moreFilters;

    // Ids of templates expanded while no search is active.
    readonly HashSet<Guid> _open = [];
    // Ids of templates collapsed while a search is active, since during a search every template
    // starts expanded.
    readonly HashSet<Guid> _closedWhileSearching = [];
    // Ids of variant rows matching the search, rebuilt on each WithVariantsAsync call and read by
    // RowClass.
    readonly HashSet<Guid> _found = [];
    // Formatted indicator texts, null before LoadKpisAsync finishes and "—" when the data is not
    // available.
    string? _kpiRefs, _kpiUnits, _kpiValue, _kpiOut;
    // True when the current page holds a template; NameCell then adds a spacer to non-template
    // rows so names line up.
    bool _anyTemplate;

    /// <summary>Cliente avanzado: URL de las imágenes de productos.</summary>
    [Inject] ICatalogAdvancedClient AdvancedClient { get; set; } = default!;

    /// <summary>Filtros de sí/no del panel.</summary>
    sealed record BoolFilter(string Label, bool? Value, Action<bool?> Set);

    // Rebuilt on every access, so each record carries the current field value and a setter that
    // writes the field back. The scale entry appears when a scale receives products, or when
    // _onScale is already set so a value chosen earlier can still be seen and cleared.
    IReadOnlyList<BoolFilter> BoolFilters =>
    [
        new("Lotes y vencimiento", _lots, v => _lots = v),
        new("Número de serie", _serials, v => _serials = v),
        new("Acceso rápido en caja", _quick, v => _quick = v),
        new("Controla inventario", _track, v => _track = v),
        new("Con imagen", _image, v => _image = v),
        .. _hasLabelScale || _onScale is not null
            ? new[] { new BoolFilter("Se envía a la balanza", _onScale, v => _onScale = v) }
            : [],
    ];

    // Counts the panel filters that are set, and the badge shows this number; the values are
    // boxed, so a null Nullable counts as unset while false counts as set. For example _kind = Kit
    // and _lots = false give 2.
    int ExtraFilters => new object?[] { _kind, _stock, _sellBy, _lots, _serials, _quick, _track, _image, _onScale }
        .Count(x => x is not null);

    // Builds the thumbnail URL from the product id and ImageVersion.
    string Advanced(ProductDto p) => AdvancedClient.ImageUrl(p.Id, p.ImageVersion);

    // Filled by the reference capture at the end of BuildRenderTree, so it is null before the
    // first render.
    MudDataGrid<ProductDto> _grid = default!;
    string _search = "";

    // ¿qué se muestra de los productos "con variantes"? Mientras se busca se ven
    // (así no se esconde lo que se está buscando); fuera de la búsqueda, las
    // variantes se ocultan de entrada y queda solo la plantilla.
    bool Searching => !string.IsNullOrWhiteSpace(_search);
    // During a search a template is open unless it was collapsed; otherwise it is closed unless it
    // was expanded.
    bool IsOpen(ProductDto p) => Searching ? !_closedWhileSearching.Contains(p.Id) : _open.Contains(p.Id);

    // Toggles the template in whichever set fits the mode and reloads the grid so its variants are
    // fetched or dropped.
    Task ToggleAsync(ProductDto p)
    {
        // The set is picked by mode, so expanding a template outside a search does not change how
        // it shows during one, and the other way round.
        var set = Searching ? _closedWhileSearching : _open;
        // Remove returns false when the id is absent, and the id is then added; for example,
        // clicking an open template outside a search removes its id from _open.
        if (!set.Remove(p.Id)) set.Add(p.Id);
        return ReloadAsync();
    }

    // Runs after the search box's debounce; collapse choices from an earlier search are dropped so
    // every template starts expanded again.
    Task SearchChangedAsync()
    {
        // Al iniciar (o rehacer) una búsqueda las variantes se muestran de nuevo.
        _closedWhileSearching.Clear();
        return ReloadAsync();
    }

    // La variante que coincide con lo buscado se resalta (la plantilla no, si no
    // se "perdia" en su grupo).
    string RowClass(ProductDto p, int index)
        => p.ParentId is null ? ""
        : _found.Contains(p.Id) ? "nx-variant-row found" : "nx-variant-row";

    // Code and name match on a case-insensitive substring, barcodes only on a whole
    // case-insensitive value; "abc" matches the code "XABC1" but only the barcode "ABC".
    static bool Matches(ProductDto p, string s)
        => p.Code.Contains(s, StringComparison.OrdinalIgnoreCase)
           || p.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
           || p.Barcodes.Any(b => string.Equals(b, s, StringComparison.OrdinalIgnoreCase));

    // Returns the page rows with the variants of each open template inserted right after it, in
    // server order. Variants are fetched with only status, warehouse and parent id and at most 50
    // per template, so the other filters and the search do not narrow them.
    async Task<List<ProductDto>> WithVariantsAsync(IReadOnlyList<ProductDto> page, CancellationToken ct)
    {
        // Worked out from the page before any variants are added; NameCell reads it while the rows
        // render.
        _anyTemplate = page.Any(p => p.Kind == ProductType.VariantTemplate);
        // Cleared on each load so highlights from an earlier search or page do not carry over.
        _found.Clear();
        var abiertas = page.Where(p => p.Kind == ProductType.VariantTemplate && IsOpen(p)).ToList();

        // With nothing open the page is returned as a new list and no extra calls are made.
        if (abiertas.Count == 0) return [.. page];

        // Una consulta por cada plantilla abierta, en paralelo.
        var cargas = abiertas.ToDictionary(p => p.Id, p =>
            Catalog.GetProductsAsync(new ProductQuery(
                Status: _status, WarehouseId: _warehouse, ParentId: p.Id,
                Take: 50), ct));
        // All variant queries run at once; if one fails, the awaited exception goes up to
        // LoadAsync, which handles ApiException.
        await Task.WhenAll(cargas.Values);

        // The search text is trimmed here for local matching, while LoadAsync sends _search to the
        // server as typed.
        var search = _search?.Trim() ?? "";
        var rows = new List<ProductDto>();
        foreach (var p in page)
        {
            rows.Add(p);
            // Only open templates have an entry in cargas; every other row is added alone.
            if (!cargas.TryGetValue(p.Id, out var suyas)) continue;
            // Result does not block here, since WhenAll has already completed every task in
            // cargas.
            var children = suyas.Result.Items;

            // Lo que coincide se resalta
            if (search.Length > 0 && !Matches(p, search))
                foreach (var v in children.Where(v => Matches(v, search)))
                    _found.Add(v.Id);

            // Variants are added after the template so the grid shows them as its group.
            rows.AddRange(children);
        }
        return rows;
    }

    // Starts the five lookup requests together and then keeps the result of each one that
    // succeeded, so one failing service does not leave the other selects empty. The indicators
    // load last.
    protected override async Task OnInitializedAsync()
    {
        // Sin permiso de edición ni de alta no hay nada que cargar.
        if (!CanEdit && !CanCreate) return;

        // Every task is started before any await, so the requests run in parallel.
        var categoriesTask = Catalog.GetCategoriesAsync();
        var brandsTask = Master.GetBrandsAsync();
        var branchesTask = Stores.GetMyBranchesAsync();
        var warehousesTask = Stores.GetMyWarehousesAsync();
        var scalesTask = LabelScales.GetLabelScalesAsync();

        try
        {
            // When several requests fail, the await rethrows the first ApiException and only that
            // message is shown.
            await Task.WhenAll(categoriesTask, brandsTask, branchesTask, warehousesTask, scalesTask);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }

        // IsCompletedSuccessfully keeps the empty default list for any request that failed.
        if (categoriesTask.IsCompletedSuccessfully) _categories = categoriesTask.Result;
        if (brandsTask.IsCompletedSuccessfully) _brands = brandsTask.Result;

        // Para el filtro de existencia solo se ofrecen bodegas activas de
        // sucursales activas.
        if (branchesTask.IsCompletedSuccessfully && warehousesTask.IsCompletedSuccessfully)
        {
            // Only active branches count; a warehouse of an inactive branch is left out even if it
            // is itself active.
            var activeBranches = branchesTask.Result.Where(b => b.IsActive).Select(b => b.Id).ToHashSet();
            // Sorted by branch name, and within a branch the default warehouse comes first because
            // true sorts ahead of false in a descending order.
            _warehouses = warehousesTask.Result
                .Where(w => w.IsActive && activeBranches.Contains(w.BranchId))
                .OrderBy(w => w.BranchName).ThenByDescending(w => w.IsDefault)
                .ToList();
        }

        // El filtro de balanza solo se ofrece si alguna balanza recibe
        // productos.
        if (scalesTask.IsCompletedSuccessfully)
        {
            // The scale filter is offered when at least one scale has SendProducts set.
            _hasLabelScale = scalesTask.Result.Any(s => s.SendProducts);
        }

        // LoadKpisAsync handles its own ApiException, so it runs even after a lookup failure.
        await LoadKpisAsync();
    }

    // Runs after the first render, when the dialog service can show the form, and runs once
    // because of the firstRender check.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // /productos?nuevo=1 abre el formulario; se limpia la URL para que
        // al recargar no se reabra.
        if (firstRender && NewFromQuery == 1 && CanCreate)
        {
            // EditAsync waits until the form is closed, so the URL is cleaned up only after the
            // dialog ends.
            await EditAsync(null);
            // replace: true swaps the history entry, so going back does not return to the URL with
            // ?nuevo=1.
            Nav.NavigateTo("productos", replace: true);
        }
    }

    // Fills the four indicator texts; any ApiException turns all four into "—".
    async Task LoadKpisAsync()
    {
        try
        {
            // Take: 1 fetches only what is needed to read Total, and no page filter goes into this
            // query.
            var all = await Catalog.GetProductsAsync(new ProductQuery(Take: 1));
            _kpiRefs = all.Total.ToString("N0");

            // La valorizacion depende del permiso de inventario; sin el solo se
            // muestran las referencias.
            if (Session.Has("inventory.view"))
            {
                // The summary uses the warehouse chosen in the bar, the same one the grid uses.
                var resumen = await Inventory.GetStockSummaryAsync(_warehouse);
                // Units and value are formatted with the shared point-of-sale helpers so they
                // match the rest of the app.
                _kpiUnits = UI.Pos.PosState.Qty(resumen.Units);
                _kpiValue = UI.Pos.PosState.Money(resumen.Value);
                _kpiOut = resumen.OutOfStock.ToString("N0");
            }
            else _kpiUnits = _kpiValue = _kpiOut = "—";
        }
        catch (ApiException)
        {
            // Refs is reset too, even if it was already filled before the summary call failed.
            _kpiRefs = _kpiUnits = _kpiValue = _kpiOut = "—";
        }
    }

    // Called by the grid whenever it needs data. It builds one ProductQuery from the paging, the
    // first sort definition and every filter field, then inserts variants; any ApiException shows
    // a message and returns an empty page.
    async Task<GridData<ProductDto>> LoadAsync(GridState<ProductDto> state, CancellationToken ct)
    {
        try
        {
            // The grid runs in single sort mode, so only the first definition matters; with no
            // sort, SortBy is null and SortDesc is false.
            var sort = state.SortDefinitions.FirstOrDefault();
            // Skip is the page index times the page size; page 2 with 25 rows skips 50.
            var page = await Catalog.GetProductsAsync(new ProductQuery(
                Search: _search,
                CategoryId: _category,
                Skip: state.Page * state.PageSize,
                Take: state.PageSize,
                Status: _status,
                BrandId: _brand,
                Kind: _kind,
                TracksLots: _lots,
                TracksSerials: _serials,
                QuickAccess: _quick,
                TrackStock: _track,
                Stock: _stock,
                HasImage: _image,
                SellBy: _sellBy,
                OnLabelScale: _onScale,
                SortBy: sort?.SortBy,
                SortDesc: sort?.Descending ?? false,
                WarehouseId: _warehouse), ct);

            // TotalItems is the server's Total for the main query, not the number of rows after
            // variants are inserted, so the pager counts top-level products.
            return new GridData<ProductDto> { Items = await WithVariantsAsync(page.Items, ct), TotalItems = page.Total };
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // An empty result lets the grid show its no-records content instead of leaving stale
            // rows.
            return new GridData<ProductDto> { Items = [], TotalItems = 0 };
        }
    }

    // Before the first render _grid is null and this returns a completed task; after that,
    // ReloadServerData makes the grid call LoadAsync again.
    Task ReloadAsync() => _grid?.ReloadServerData() ?? Task.CompletedTask;

    // Changing the warehouse reloads both the grid and the indicators, in parallel.
    async Task WarehouseChanged(Guid? warehouse)
    {
        _warehouse = warehouse;
        // El filtro decide DE QUÉ bodega se ven los números: la lista y los
        // de arriba deben responder a lo mismo.
        await Task.WhenAll(ReloadAsync(), LoadKpisAsync());
    }

    // Cambiar un filtro recarga la lista.
    Task Set(Action change)
    {
        // The change runs before the reload so LoadAsync reads the new value.
        change();
        return ReloadAsync();
    }

    // Quita los filtros del panel.
    Task ClearFilters()
    {
        // Clears only the panel filters; status, category, brand, warehouse and the search text
        // stay as they are.
        _kind = null; _stock = null; _sellBy = null;
        _lots = _serials = _quick = _track = _image = _onScale = null;
        return ReloadAsync();
    }

    // Permission checks are read from the session each time, at every render and every call.
    bool CanCreate => Session.Has("products.create");
    bool CanEdit => Session.Has("catalog.manage");

    // Opens the product form; null means a new product. Editing an existing one needs CanEdit,
    // while callers gate creation by CanCreate before calling.
    async Task EditAsync(ProductDto? product)
    {
        if (product is not null && !CanEdit)
        {
            Snackbar.Add("No tiene permiso para modificar productos.", Severity.Info);
            return;
        }

        // Si el formulario devuelve "limpiar" se vuelve a abrir (un alta
        // seguida de otra es lo corriente).
        DialogResult? res;
        // The form is shown again for as long as it closes with "limpiar", each time with the same
        // product parameter, so null opens another blank new form.
        do
        {
            var dialog = await Dialogs.ShowAsync<ProductDialog>(
                product is null ? "Nuevo producto" : product.Name,
                new DialogParameters<ProductDialog>
                {
                    { x => x.Product, product },
                    { x => x.Categories, _categories },
                },
                new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true });
            // Awaiting Result suspends until the user closes the dialog.
            res = await dialog.Result;
        }
        while (res is { Canceled: false, Data: "limpiar" });

        // After the loop, a non-cancelled result is a save or "eliminado".
        if (res is { Canceled: false })
        {
            // "eliminado" skips the saved message but still reaches the refresh below.
            if (res.Data is not "eliminado")
            {
                Snackbar.Add("Producto guardado.", Severity.Success);
            }

            // El formulario puede haber creado categorías o marcas.
            _categories = await Catalog.GetCategoriesAsync();
            _brands = await Master.GetBrandsAsync();

            // En cualquier salida - guardado o eliminado - la lista cambia.
            await ReloadAsync();
            // The indicators are refreshed after the grid so references and stock reflect the
            // change.
            await LoadKpisAsync();
        }
    }

    // Shows the import dialog and refreshes the grid and the indicators when it is not cancelled.
    async Task ImportAsync()
    {
        var dialog = await Dialogs.ShowAsync<ImportDialog>(
            "Importar productos",
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var res = await dialog.Result;
        if (res is { Canceled: false })
        {
            await ReloadAsync();
            await LoadKpisAsync();
        }
    }

    // Downloads the whole catalogue as xlsx when excel is true, else as csv. The export call gets
    // only the format flag, none of the page filters, and an ApiException shows a message.
    async Task ExportAsync(bool excel)
    {
        try
        {
            var bytes = await Catalog.ExportProductsAsync(excel);
            // The file name carries the local date as eight digits, year then month then day, and
            // the MIME type matches the extension.
            await Files.DownloadAsync(bytes, $"productos-{DateTime.Now:yyyyMMdd}.{(excel ? "xlsx" : "csv")}",
                excel ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "text/csv");
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    // Lista de productos eliminados.
    async Task ShowDeletedAsync()
    {
        // Reloads the grid only when the helper returns true.
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.Product, "Productos eliminados"))
            await ReloadAsync();
    }

    // Builds the page by hand. Sequence numbers are fixed constants for each call site so Blazor's
    // diff can match frames between renders; keep them stable when editing. Users with neither
    // permission see only the header.
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Productos");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Productos");
        builder.AddComponentParameter(4, "Subtitle", "Catálogo, precios, existencias y códigos de barras.");
        // The header receives the edit permission when the user has it, otherwise the create one.
        builder.AddComponentParameter(5, "Permission", CanEdit ? "catalog.manage" : "products.create");
        // The header actions are built by HeaderActions as child content of the header.
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)HeaderActions);
        builder.CloseComponent();

        // Stops here for users with neither permission, matching OnInitializedAsync, which loaded
        // nothing for them.
        if (!CanEdit && !CanCreate) return;

        // Indicadores
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "nx-kpis");
        // KPI values are null until LoadKpisAsync finishes.
        AddKpi(builder, "Referencias", _kpiRefs, IconTag);
        AddKpi(builder, "Unidades en existencia", _kpiUnits, IconInventory);
        AddKpi(builder, "Costo del inventario", _kpiValue, IconPayments);
        AddKpi(builder, "Sin existencias", _kpiOut, IconWarning, "danger");
        builder.CloseElement();

        // Barra de búsqueda y filtros
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "nx-toolbar nx-filterbar");

        builder.OpenComponent<MudTextField<string>>(11);
        builder.AddComponentParameter(12, "Placeholder", "Buscar por nombre, código, código de barras, serie o PLU");
        builder.AddComponentParameter(13, "Adornment", Adornment.Start);
        builder.AddComponentParameter(14, "AdornmentIcon", IconSearch);
        // Immediate writes each keystroke to _search through ValueChanged, while the reload waits
        // for the debounce below.
        builder.AddComponentParameter(15, "Immediate", true);
        builder.AddComponentParameter(16, "DebounceInterval", 300d);
        // After a 300 ms pause SearchChangedAsync runs; the text argument is ignored because
        // _search already holds it.
        builder.AddComponentParameter(17, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, SearchChangedAsync));
        builder.AddComponentParameter(18, "Variant", Variant.Outlined);
        builder.AddComponentParameter(19, "Margin", Margin.Dense);
        builder.AddComponentParameter(20, "Clearable", true);
        builder.AddComponentParameter(21, "Class", "grow nx-search");
        builder.AddComponentParameter(22, "Value", _search);
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _search = v));
        builder.CloseComponent();

        // OpenSelect leaves the select open; the ChildContent with the options and the
        // CloseComponent follow here.
        OpenSelect(builder, _status, v => Set(() => _status = v), "Estado", style: "max-width:150px");
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(b =>
        {
            AddSelectItem(b, ProductStatusFilter.Active, "Activos");
            AddSelectItem(b, ProductStatusFilter.Inactive, "Inactivos");
            AddSelectItem(b, ProductStatusFilter.All, "Todos");
        }));
        builder.CloseComponent();

        OpenSelect(builder, _category, v => Set(() => _category = v), "Categoría", clearable: true, style: "max-width:200px");
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(b =>
        {
            foreach (var c in _categories)
                AddSelectItem<Guid?>(b, c.Id, c.Name);
        }));
        builder.CloseComponent();

        OpenSelect(builder, _brand, v => Set(() => _brand = v), "Marca", clearable: true, style: "max-width:200px");
        builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(b =>
        {
            foreach (var brand in _brands)
                AddSelectItem<Guid?>(b, brand.Id, brand.Name);
        }));
        builder.CloseComponent();

        // With one warehouse or none the select is not shown and _warehouse stays null.
        if (_warehouses.Count > 1)
        {
            // Uses WarehouseChanged instead of Set because the indicators depend on the warehouse
            // too.
            OpenSelect(builder, _warehouse, WarehouseChanged, "Existencia de", clearable: true, style: "max-width:240px");
            builder.AddComponentParameter(27, "Placeholder", "Todas las bodegas");
            builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(b =>
            {
                foreach (var w in _warehouses)
                    AddSelectItem<Guid?>(b, w.Id, $"{w.Name} · {w.BranchName}");
            }));
            builder.CloseComponent();
        }

        // The badge shows how many panel filters are set and hides at zero.
        builder.OpenComponent<MudBadge>(29);
        builder.AddComponentParameter(30, "Content", ExtraFilters);
        builder.AddComponentParameter(31, "Visible", ExtraFilters > 0);
        builder.AddComponentParameter(32, "Color", Color.Primary);
        builder.AddComponentParameter(33, "Overlap", true);
        builder.AddComponentParameter(34, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudButton>(0);
            b.AddComponentParameter(1, "Variant", _moreFilters ? Variant.Filled : Variant.Outlined);
            b.AddComponentParameter(2, "Color", Color.Primary);
            b.AddComponentParameter(3, "StartIcon", IconFilterList);
            // Flipping the flag inside an EventCallback re-renders the page, which adds or removes
            // the panel.
            b.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _moreFilters = !_moreFilters));
            b.AddComponentParameter(5, "ChildContent", Text("Más filtros"));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(35);
        builder.AddComponentParameter(36, "Icon", IconRefresh);
        builder.AddComponentParameter(37, "aria-label", "Actualizar");
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
        builder.CloseComponent();

        builder.CloseElement();

        // The panel is built by FilterPanel inside a paper card.
        if (_moreFilters)
        {
            builder.OpenComponent<MudPaper>(39);
            builder.AddComponentParameter(40, "Elevation", 0);
            builder.AddComponentParameter(41, "Class", "nx-card nx-filter-panel pa-3 mb-3");
            builder.AddComponentParameter(42, "ChildContent", (RenderFragment)FilterPanel);
            builder.CloseComponent();
        }

        builder.OpenComponent<MudDataGrid<ProductDto>>(43);
        // The grid pulls its rows through LoadAsync instead of holding a list.
        builder.AddComponentParameter(44, "ServerData", new Func<GridState<ProductDto>, CancellationToken, Task<GridData<ProductDto>>>(LoadAsync));
        builder.AddComponentParameter(45, "Hover", true);
        builder.AddComponentParameter(46, "Dense", true);
        builder.AddComponentParameter(47, "Elevation", 0);
        builder.AddComponentParameter(48, "Class", "nx-grid");
        // Clicking a row opens it for editing; users without CanEdit get the permission message
        // from EditAsync.
        builder.AddComponentParameter(49, "RowClick", EventCallback.Factory.Create<DataGridRowClickEventArgs<ProductDto>>(this, e => EditAsync(e.Item)));
        builder.AddComponentParameter(50, "RowStyle", "cursor:pointer");
        builder.AddComponentParameter(51, "SortMode", SortMode.Single);
        // RowClass marks variant rows and highlights the ones found by the search.
        builder.AddComponentParameter(52, "RowClassFunc", new Func<ProductDto, int, string>(RowClass));
        builder.AddComponentParameter(53, "Columns", (RenderFragment)GridColumns);
        builder.AddComponentParameter(54, "NoRecordsContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudText>(0);
            b.AddComponentParameter(1, "Class", "pa-6");
            b.AddComponentParameter(2, "ChildContent", Text("No hay productos con estos filtros. Cree uno nuevo o impórtelos desde Excel."));
            b.CloseComponent();
        }));
        builder.AddComponentParameter(55, "LoadingContent", (RenderFragment)(b =>
        {
            // Six placeholder bars are shown while a load is in progress.
            for (var i = 0; i < 6; i++)
            {
                b.OpenComponent<MudSkeleton>(0);
                b.AddComponentParameter(1, "Height", "40px");
                b.AddComponentParameter(2, "Class", "mx-4");
                b.CloseComponent();
            }
        }));
        builder.AddComponentParameter(56, "PagerContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudDataGridPager<ProductDto>>(0);
            b.AddComponentParameter(1, "PageSizeOptions", new[] { 25, 50, 100 });
            b.AddComponentParameter(2, "InfoFormat", "{first_item}-{last_item} de {all_items}");
            b.AddComponentParameter(3, "RowsPerPageString", "Filas por página:");
            b.CloseComponent();
        }));
        // Captures the grid instance so ReloadAsync can ask it to fetch again.
        builder.AddComponentReferenceCapture(57, r => _grid = (MudDataGrid<ProductDto>)r);
        builder.CloseComponent();
    }

    // Adds import and new-product buttons with CanCreate, and the deleted-items button with
    // CanEdit; the export menu is added with no check of its own here.
    void HeaderActions(RenderTreeBuilder b)
    {
        if (CanCreate)
            AddActionButton(b, "Importar", IconUploadFile, ImportAsync);

        b.OpenComponent<MudMenu>(10);
        b.AddComponentParameter(11, "Label", "Exportar");
        b.AddComponentParameter(12, "Variant", Variant.Outlined);
        b.AddComponentParameter(13, "StartIcon", IconDownload);
        b.AddComponentParameter(14, "EndIcon", IconExpandMore);
        b.AddComponentParameter(15, "ChildContent", (RenderFragment)(m =>
        {
            // Each menu item starts ExportAsync with its format.
            AddMenuItem(m, "Excel (.xlsx)", () => ExportAsync(true));
            AddMenuItem(m, "CSV", () => ExportAsync(false));
        }));
        b.CloseComponent();

        if (CanEdit)
            AddActionButton(b, "Eliminados", IconRestoreFromTrash, ShowDeletedAsync);

        if (CanCreate)
        {
            b.OpenComponent<MudButton>(20);
            b.AddComponentParameter(21, "Variant", Variant.Filled);
            b.AddComponentParameter(22, "Color", Color.Primary);
            b.AddComponentParameter(23, "StartIcon", IconAdd);
            // New product opens EditAsync with null, the same path that ?nuevo=1 uses.
            b.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(null)));
            b.AddComponentParameter(25, "data-tour", "new-product");
            b.AddComponentParameter(26, "ChildContent", Text("Nuevo producto"));
            b.CloseComponent();
        }
    }

    // Lays out the extra filters in a grid; each select changes its field through Set, so any
    // change reloads the list, and the clear button resets them all.
    void FilterPanel(RenderTreeBuilder b)
    {
        b.OpenComponent<MudGrid>(0);
        b.AddComponentParameter(1, "Spacing", 2);
        b.AddComponentParameter(2, "ChildContent", (RenderFragment)(g =>
        {
            AddPanelItem(g, i =>
            {
                // The ChildContent below uses 8 because OpenSelect takes sequence numbers 0 to 7.
                OpenSelect(i, _kind, v => Set(() => _kind = v), "Tipo", clearable: true);
                i.AddComponentParameter(8, "ChildContent", (RenderFragment)(s =>
                {
                    AddSelectItem<ProductType?>(s, ProductType.Standard, "Producto simple");
                    AddSelectItem<ProductType?>(s, ProductType.Kit, "Combo");
                    // Choosing "Con variantes" lists templates, and their open variants are still
                    // inserted under them.
                    AddSelectItem<ProductType?>(s, ProductType.VariantTemplate, "Con variantes");
                }));
                i.CloseComponent();
            });

            AddPanelItem(g, i =>
            {
                OpenSelect(i, _stock, v => Set(() => _stock = v), "Existencia", clearable: true);
                i.AddComponentParameter(8, "ChildContent", (RenderFragment)(s =>
                {
                    AddSelectItem<StockFilter?>(s, StockFilter.InStock, "Con existencia");
                    AddSelectItem<StockFilter?>(s, StockFilter.OutOfStock, "Sin existencia");
                    // The stock filter is sent as is; the server decides what each option matches.
                    AddSelectItem<StockFilter?>(s, StockFilter.BelowMin, "En o bajo el mínimo");
                }));
                i.CloseComponent();
            });

            AddPanelItem(g, i =>
            {
                OpenSelect(i, _sellBy, v => Set(() => _sellBy = v), "Se vende por", clearable: true);
                i.AddComponentParameter(8, "ChildContent", (RenderFragment)(s =>
                {
                    AddSelectItem<SellBy?>(s, SellBy.Unit, "Unidad");
                    AddSelectItem<SellBy?>(s, SellBy.Weight, "Peso");
                    AddSelectItem<SellBy?>(s, SellBy.Measure, "Medida");
                }));
                i.CloseComponent();
            });

            // Each iteration gets its own f, so each select's setter writes only its own field.
            foreach (var f in BoolFilters)
            {
                AddPanelItem(g, i =>
                {
                    // f.Set changes the field and Set then reloads; the record's Value is a
                    // snapshot taken when BoolFilters was read.
                    OpenSelect(i, f.Value, v => Set(() => f.Set(v)), f.Label, clearable: true);
                    i.AddComponentParameter(8, "ChildContent", (RenderFragment)(s =>
                    {
                        AddSelectItem<bool?>(s, true, "Sí");
                        AddSelectItem<bool?>(s, false, "No");
                    }));
                    i.CloseComponent();
                });
            }
        }));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Text);
        b.AddComponentParameter(5, "Size", Size.Small);
        b.AddComponentParameter(6, "StartIcon", IconFilterAltOff);
        // ClearFilters resets only the panel filters.
        b.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
        b.AddComponentParameter(8, "Class", "mt-1");
        b.AddComponentParameter(9, "ChildContent", Text("Quitar filtros"));
        b.CloseComponent();
    }

    // Property columns sort by their expression, and the grid's sort definition is what LoadAsync
    // sends as SortBy; the last column holds tags and row buttons and has no sort.
    void GridColumns(RenderTreeBuilder b)
    {
        AddColumn(b, p => p.Code, "Código", ctx => CodeCell(ctx.Item));
        AddColumn(b, p => p.Name, "Producto", ctx => NameCell(ctx.Item));
        AddColumn(b, p => p.TaxName, "Impuesto");
        AddColumn(b, p => p.Price, "Precio", ctx => MoneyCell(ctx.Item.Price, "nx-money nx-price"), alignRight: true);
        AddColumn(b, p => p.Cost, "Costo", ctx => MoneyCell(ctx.Item.Cost, "nx-money nx-text-muted"), alignRight: true);
        AddColumn(b, p => p.Stock, "Existencia", ctx => StockCell(ctx.Item), alignRight: true);

        b.OpenComponent<TemplateColumn<ProductDto>>(10);
        b.AddComponentParameter(11, "Title", "");
        b.AddComponentParameter(12, "Sortable", (bool?)false);
        b.AddComponentParameter(13, "CellTemplate", (RenderFragment<CellContext<ProductDto>>)(ctx => TagsCell(ctx.Item)));
        b.CloseComponent();
    }

    // Variant codes get their own class so the grid can indent them under the template.
    static RenderFragment CodeCell(ProductDto p) => b =>
    {
        if (p.ParentId is not null)
        {
            b.OpenElement(0, "span");
            b.AddAttribute(1, "class", "nx-variant-code");
            b.AddContent(2, p.Code);
            b.CloseElement();
            return;
        }
        b.AddContent(3, p.Code);
    };

    // Two barcodes "A" and "B" give " · A, B"; with none the text is empty.
    static string BarcodesText(ProductDto p)
        => p.Barcodes.Count > 0 ? " · " + string.Join(", ", p.Barcodes) : "";

    // Variant rows show their label, or the name when there is no label, over the full name and
    // barcodes. Other rows show an expand button for templates or a spacer, then a thumbnail, the
    // name, the variant count, category, brand and barcodes.
    RenderFragment NameCell(ProductDto p) => b =>
    {
        if (p.ParentId is not null)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "nx-variant-name");
            b.OpenElement(2, "div");
            b.OpenElement(3, "div");
            b.OpenElement(4, "strong");
            b.AddContent(5, p.VariantLabel ?? p.Name);
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "nx-text-muted");
            b.AddAttribute(8, "style", "font-size:.8rem");
            b.AddContent(9, p.Name);
            b.AddContent(10, BarcodesText(p));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            return;
        }

        b.OpenElement(11, "div");
        b.AddAttribute(12, "class", "d-flex align-center gap-2");

        // Only templates get the expand button; its icon and aria-expanded follow IsOpen.
        if (p.Kind == ProductType.VariantTemplate)
        {
            var open = IsOpen(p);
            var toggleText = open ? "Ocultar variantes" : "Ver variantes";
            b.OpenElement(13, "span");
            // Stopping propagation keeps this click from reaching the row, so the toggle does not
            // also open the editor.
            b.AddEventStopPropagationAttribute(14, "onclick", true);
            b.OpenElement(15, "button");
            b.AddAttribute(16, "type", "button");
            b.AddAttribute(17, "class", "nx-variant-toggle");
            b.AddAttribute(18, "aria-expanded", open ? "true" : "false");
            b.AddAttribute(19, "title", toggleText);
            b.AddAttribute(20, "aria-label", toggleText + " de " + p.Name);
            // The toggle reloads the grid through ToggleAsync.
            b.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(p)));
            b.OpenComponent<MudIcon>(22);
            b.AddComponentParameter(23, "Icon", open ? IconExpandMore : IconChevronRight);
            b.AddComponentParameter(24, "Size", Size.Small);
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();
        }
        else if (_anyTemplate)
        {
            b.AddMarkupContent(25, "<span class=\"nx-variant-toggle spacer\" aria-hidden=\"true\"></span>");
        }

        if (p.HasImage)
        {
            b.OpenElement(26, "img");
            b.AddAttribute(27, "class", "nx-thumb");
            // The URL comes from Advanced, which builds it from the product id and ImageVersion.
            b.AddAttribute(28, "src", Advanced(p));
            b.AddAttribute(29, "alt");
            b.AddAttribute(30, "loading", "lazy");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(31, "span");
            b.AddAttribute(32, "class", "nx-thumb empty");
            b.OpenComponent<MudIcon>(33);
            b.AddComponentParameter(34, "Icon", IconTag);
            b.AddComponentParameter(35, "Size", Size.Small);
            b.CloseComponent();
            b.CloseElement();
        }

        b.OpenElement(36, "div");
        b.OpenElement(37, "div");
        b.OpenElement(38, "strong");
        b.AddContent(39, p.Name);
        b.CloseElement();
        if (p.Kind == ProductType.VariantTemplate)
        {
            b.OpenElement(40, "span");
            b.AddAttribute(41, "class", "nx-variant-count");
            // One gives "1 variante"; any other count, zero included, takes the plural.
            b.AddContent(42, p.VariantCount);
            b.AddContent(43, " ");
            b.AddContent(44, p.VariantCount == 1 ? "variante" : "variantes");
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "nx-text-muted");
        b.AddAttribute(47, "style", "font-size:.8rem");
        b.AddContent(48, p.CategoryName ?? "Sin categoría");
        b.AddContent(49, p.BrandName is { } brand ? " · " + brand : "");
        b.AddContent(50, BarcodesText(p));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    };

    // Formats an amount with the shared money helper inside a span with the given class.
    static RenderFragment MoneyCell(decimal amount, string cssClass) => b =>
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", cssClass);
        b.AddContent(2, UI.Pos.PosState.Money(amount));
        b.CloseElement();
    };

    // Shows the stock with a level class; a product that does not track stock shows a dash, unless
    // it is a template. With inventory.view it also shows a value and, for non-templates, a link
    // to the product's kardex.
    RenderFragment StockCell(ProductDto p) => b =>
    {
        // A template skips this check, so its stock figure is shown even when TrackStock is false.
        if (!p.TrackStock && p.Kind != ProductType.VariantTemplate)
        {
            b.AddMarkupContent(0, "<span class=\"nx-text-muted\">—</span>");
            return;
        }

        // Zero or below is "out"; at or below a set MinStock it is "low", otherwise "ok". Stock 3
        // with MinStock 5 is "low", stock 0 with MinStock 0 is "out".
        var level = p.Stock <= 0 ? "out"
            : p.MinStock is { } min && p.Stock <= min ? "low"
            : "ok";
        b.OpenElement(1, "span");
        b.AddAttribute(2, "class", "nx-stock " + level);
        b.AddContent(3, UI.Pos.PosState.Qty(p.Stock));
        b.AddContent(4, " ");
        b.AddContent(5, p.Unit);
        b.CloseElement();

        if (!Session.Has("inventory.view")) return;

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "nx-text-muted");
        b.AddAttribute(8, "style", "font-size:.75rem");
        // StockValue is used when present; otherwise negative stock counts as zero, so stock -2 at
        // cost 10 gives 0 and stock 4 at cost 10 gives 40.
        b.AddContent(9, UI.Pos.PosState.Money(p.StockValue ?? Math.Max(p.Stock, 0) * p.Cost));
        if (p.Kind != ProductType.VariantTemplate)
        {
            b.OpenElement(10, "span");
            // Stopping propagation keeps the kardex click from opening the editor through
            // RowClick.
            b.AddEventStopPropagationAttribute(11, "onclick", true);
            b.OpenComponent<MudTooltip>(12);
            b.AddComponentParameter(13, "Text", "Ver kardex");
            b.AddComponentParameter(14, "ChildContent", (RenderFragment)(t =>
            {
                t.OpenComponent<MudIconButton>(0);
                t.AddComponentParameter(1, "Icon", IconReceiptLong);
                t.AddComponentParameter(2, "Size", Size.Small);
                // The link passes the product id as the producto query value.
                t.AddComponentParameter(3, "Href", $"inventario/kardex?producto={p.Id}");
                t.AddComponentParameter(4, "aria-label", "Ver kardex");
                t.CloseComponent();
            }));
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
    };

    // Adds one chip per flag set on the product, plus edit and delete buttons for users with
    // CanEdit.
    RenderFragment TagsCell(ProductDto p) => b =>
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "d-flex flex-wrap gap-1 align-center");
        if (p.Kind == ProductType.Kit) AddChip(b, "Combo");
        if (p.TracksLots) AddChip(b, "Lotes");
        if (p.TracksSerials) AddChip(b, "Series");
        if (p.IsIngredient) AddChip(b, "Insumo");
        if (p.IsQuickAccess) AddChip(b, "Acceso rápido");
        if (!p.IsActive) AddChip(b, "Inactivo", Color.Error, Variant.Text);
        if (CanEdit)
        {
            b.OpenElement(2, "span");
            b.AddAttribute(3, "class", "ml-auto");
            b.AddAttribute(4, "style", "white-space:nowrap");
            b.OpenComponent<EditRowButton>(5);
            // The edit button goes through EditAsync like a row click.
            b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, () => EditAsync(p)));
            b.CloseComponent();
            b.OpenComponent<DeleteRowButton>(7);
            b.AddComponentParameter(8, "Kind", MasterKind.Product);
            b.AddComponentParameter(9, "Id", p.Id);
            b.AddComponentParameter(10, "Name", p.Code + " " + p.Name);
            // After a delete the grid reloads.
            b.AddComponentParameter(11, "OnDeleted", EventCallback.Factory.Create(this, ReloadAsync));
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
    };

    // Wraps a fixed string as a RenderFragment for ChildContent parameters.
    static RenderFragment Text(string text) => b => b.AddContent(0, text);

    // The Tone parameter is passed only when given, so the card keeps its own default otherwise.
    static void AddKpi(RenderTreeBuilder b, string label, string? value, string icon, string? tone = null)
    {
        b.OpenComponent<KpiCard>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "Value", value);
        b.AddComponentParameter(3, "Icon", icon);
        if (tone is not null) b.AddComponentParameter(4, "Tone", tone);
        b.CloseComponent();
    }

    // Outlined header button whose click runs the given async handler.
    void AddActionButton(RenderTreeBuilder b, string text, string icon, Func<Task> onClick)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "Variant", Variant.Outlined);
        b.AddComponentParameter(2, "StartIcon", icon);
        b.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddComponentParameter(4, "ChildContent", Text(text));
        b.CloseComponent();
    }

    // Menu item whose click runs the given async handler.
    void AddMenuItem(RenderTreeBuilder b, string text, Func<Task> onClick)
    {
        b.OpenComponent<MudMenuItem>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        b.AddComponentParameter(2, "ChildContent", Text(text));
        b.CloseComponent();
    }

    // Abre un MudSelect con el estilo de la página; quien llama agrega las
    // opciones y lo cierra.
    void OpenSelect<TValue>(RenderTreeBuilder b, TValue value, Func<TValue, Task> changed, string label,
        bool clearable = false, string? style = null)
    {
        // Takes sequence numbers 0 to 7, so a caller's ChildContent and any extra parameters must
        // use other numbers before the caller closes the component.
        b.OpenComponent<MudSelect<TValue>>(0);
        b.AddComponentParameter(1, "Value", value);
        // The callback is bound to this component so a change re-renders the page.
        b.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create(this, changed));
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Variant", Variant.Outlined);
        b.AddComponentParameter(5, "Margin", Margin.Dense);
        // Clearable and Style are added only when asked for, which leaves the select's defaults in
        // place otherwise.
        if (clearable) b.AddComponentParameter(6, "Clearable", true);
        if (style is not null) b.AddComponentParameter(7, "Style", style);
    }

    // One option whose value is compared with the select's Value and shown with the given text.
    static void AddSelectItem<TValue>(RenderTreeBuilder b, TValue value, string text)
    {
        b.OpenComponent<MudSelectItem<TValue>>(0);
        b.AddComponentParameter(1, "Value", value);
        b.AddComponentParameter(2, "ChildContent", Text(text));
        b.CloseComponent();
    }

    static void AddPanelItem(RenderTreeBuilder b, RenderFragment content)
    {
        b.OpenComponent<MudItem>(0);
        // On a 12-column grid this gives two filters per row on extra-small screens, three on
        // small and four from medium up.
        b.AddComponentParameter(1, "xs", 6);
        b.AddComponentParameter(2, "sm", 4);
        b.AddComponentParameter(3, "md", 3);
        b.AddComponentParameter(4, "ChildContent", content);
        b.CloseComponent();
    }

    static void AddChip(RenderTreeBuilder b, string text, Color color = Color.Default, Variant variant = Variant.Outlined)
    {
        // Small chip, outlined in the default colour unless the caller passes others.
        b.OpenComponent<MudChip<string>>(0);
        b.AddComponentParameter(1, "Size", (Size?)Size.Small);
        b.AddComponentParameter(2, "Color", (Color?)color);
        b.AddComponentParameter(3, "Variant", (Variant?)variant);
        b.AddComponentParameter(4, "ChildContent", Text(text));
        b.CloseComponent();
    }

    // Adds a sortable property column; alignRight right-aligns both header and cells, and a cell
    // template replaces the plain property text when given.
    static void AddColumn<TProp>(RenderTreeBuilder b, Expression<Func<ProductDto, TProp>> property, string title,
        RenderFragment<CellContext<ProductDto>>? cell = null, bool alignRight = false)
    {
        b.OpenComponent<PropertyColumn<ProductDto, TProp>>(0);
        b.AddComponentParameter(1, "Property", property);
        b.AddComponentParameter(2, "Title", title);
        if (alignRight)
        {
            b.AddComponentParameter(3, "HeaderStyle", "text-align:right");
            b.AddComponentParameter(4, "CellStyle", "text-align:right");
        }
        if (cell is not null) b.AddComponentParameter(5, "CellTemplate", cell);
        b.CloseComponent();
    }

    // The icon constants are SVG markup strings passed as Icon, StartIcon and EndIcon parameters
    // of MudBlazor components.
    const string IconUploadFile = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19.41,7.41l-4.83-4.83C14.21,2.21,13.7,2,13.17,2H6C4.9,2,4.01,2.9,4.01,4L4,20c0,1.1,0.89,2,1.99,2H18c1.1,0,2-0.9,2-2 V8.83C20,8.3,19.79,7.79,19.41,7.41z M14.8,15H13v3c0,0.55-0.45,1-1,1s-1-0.45-1-1v-3H9.21c-0.45,0-0.67-0.54-0.35-0.85l2.8-2.79 c0.2-0.19,0.51-0.19,0.71,0l2.79,2.79C15.46,14.46,15.24,15,14.8,15z M14,9c-0.55,0-1-0.45-1-1V3.5L18.5,9H14z\"/></g>";
    const string IconDownload = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 9H15V4c0-.55-.45-1-1-1h-4c-.55 0-1 .45-1 1v5H7.41c-.89 0-1.34 1.08-.71 1.71l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.63-.63.19-1.71-.7-1.71zM5 19c0 .55.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1H6c-.55 0-1 .45-1 1z\"/>";
    const string IconExpandMore = "<path d=\"M24 24H0V0h24v24z\" fill=\"none\" opacity=\".87\"/><path d=\"M15.88 9.29L12 13.17 8.12 9.29c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41-.39-.38-1.03-.39-1.42 0z\"/>";
    const string IconRestoreFromTrash = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V9c0-1.1-.9-2-2-2H8c-1.1 0-2 .9-2 2v10zm5.65-8.65c.2-.2.51-.2.71 0L16 14h-2v4h-4v-4H8l3.65-3.65zM15.5 4l-.71-.71c-.18-.18-.44-.29-.7-.29H9.91c-.26 0-.52.11-.7.29L8.5 4H6c-.55 0-1 .45-1 1s.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1h-2.5z\"/>";
    const string IconAdd = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    const string IconTag = "<g><path d=\"M0,0h24v24H0V0z\" fill=\"none\"/></g><g><path d=\"M21.41,11.41l-8.83-8.83C12.21,2.21,11.7,2,11.17,2H4C2.9,2,2,2.9,2,4v7.17c0,0.53,0.21,1.04,0.59,1.41l8.83,8.83 c0.78,0.78,2.05,0.78,2.83,0l7.17-7.17C22.2,13.46,22.2,12.2,21.41,11.41z M6.5,8C5.67,8,5,7.33,5,6.5S5.67,5,6.5,5S8,5.67,8,6.5 S7.33,8,6.5,8z\"/></g>";
    const string IconInventory = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>";
    const string IconPayments = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
    const string IconWarning = "<path d=\"M12 5.99 19.53 19H4.47L12 5.99M2.74 18c-.77 1.33.19 3 1.73 3h15.06c1.54 0 2.5-1.67 1.73-3L13.73 4.99c-.77-1.33-2.69-1.33-3.46 0L2.74 18zM11 11v2c0 .55.45 1 1 1s1-.45 1-1v-2c0-.55-.45-1-1-1s-1 .45-1 1zm0 5h2v2h-2z\"/>";
    const string IconSearch = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";
    const string IconFilterList = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 18h2c.55 0 1-.45 1-1s-.45-1-1-1h-2c-.55 0-1 .45-1 1s.45 1 1 1zM3 7c0 .55.45 1 1 1h16c.55 0 1-.45 1-1s-.45-1-1-1H4c-.55 0-1 .45-1 1zm4 6h10c.55 0 1-.45 1-1s-.45-1-1-1H7c-.55 0-1 .45-1 1s.45 1 1 1z\"/>";
    const string IconRefresh = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.35-7.1 7.02C3.52 15.91 7.27 20 12 20c3.19 0 5.93-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.43-3.84 3.97-6.8 3.31-2.22-.49-4.01-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>";
    const string IconFilterAltOff = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M19.79,5.61C20.3,4.95,19.83,4,19,4H6.83l7.97,7.97L19.79,5.61z\"/><path d=\"M20.49,20.49L3.51,3.51c-0.39-0.39-1.02-0.39-1.41,0c-0.39,0.39-0.39,1.02,0,1.41L10,13v5c0,1.1,0.9,2,2,2s2-0.9,2-2 v-1.17l5.07,5.07c0.39,0.39,1.02,0.39,1.41,0S20.88,20.88,20.49,20.49z\"/></g></g>";
    const string IconChevronRight = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.29 6.71c-.39.39-.39 1.02 0 1.41L13.17 12l-3.88 3.88c-.39.39-.39 1.02 0 1.41.39.39 1.02.39 1.41 0l4.59-4.59c.39-.39.39-1.02 0-1.41L10.7 6.7c-.38-.38-1.02-.38-1.41.01z\"/>";
    const string IconReceiptLong = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z\"/><path d=\"M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z\"/><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z\"/><circle cx=\"17\" cy=\"8\" r=\"1\"/><circle cx=\"17\" cy=\"11\" r=\"1\"/></g>";
}
