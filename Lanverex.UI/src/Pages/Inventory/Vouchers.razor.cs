/*
 * Lists, reports and voids inventory vouchers for one direction, either stock coming in or stock
 * going out, chosen from the route the page was opened with. When the direction first becomes
 * known or changes, OnParametersSetAsync clears the list filters and loads active warehouses, held
 * drafts and the report, then reloads the grid. The grid pulls each page through LoadAsync, which
 * also refreshes the set of voided vouchers that RenderActions reads. Voiding runs inside
 * StrongConfirmDialog, whose callback gets supervisor authorization, resolves the terminal and
 * calls the void API. The render tree is built by hand, with each fragment keeping its own
 * sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Ingresos y egresos de inventario: mercancía que entra o sale sin compra ni venta. Dos pestañas
/// — Comprobantes e Informe — cada una con sus propios filtros; los conceptos se muestran por nombre.
///
/// Cada ruta fija su dirección: <c>/inventario/ingresos</c> y <c>/inventario/egresos</c>. La dirección
/// del concepto la determina este comprobante y nada más; quien construye la petición no puede cambiarla.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/inventario/ingresos")]
[Microsoft.AspNetCore.Components.Route("/inventario/egresos")]
[RequirePermission("inventory.manage")]
public class Vouchers : ComponentBase
{
    /// <summary>
    /// Designs is used only by the row's print preview, and Terminal and Supervisor only while
    /// voiding. Files is used only by the CSV export, and Nav only to read the current URL for
    /// Direction.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IDesignedDocumentsClient Designs { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private TerminalRegister Terminal { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private SupervisorPrompt Supervisor { get; set; } = default!;
    /// <summary>
    /// Voids serves two purposes: it lists voided voucher IDs for the grid marks, and it carries
    /// out the void itself.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IVoidClient Voids { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private BrowserFiles Files { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private NavigationManager Nav { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private ClientSession Session { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private IDialogService Dialogs { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private IStoreClient Stores { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject] private IHeldDocumentClient Held { get; set; } = default!;
    /// <summary>
    /// VoucherApi supplies both the paged list and the report, always filtered by Direction.
    /// </summary>
    [Microsoft.AspNetCore.Components.Inject] private IInventoryVoucherClient VoucherApi { get; set; } = default!;

    /// <summary>
    /// Set by the component reference capture in RenderList, so it stays null until the grid first
    /// renders; every use checks for null before reloading.
    /// </summary>
    private MudDataGrid<VoucherDto> _grid = default!;

    /// <summary>Documentos en borrador de esta dirección: reanudables para completarse o confirmarse.</summary>
    private IReadOnlyList<HeldDocumentDto> _held = Array.Empty<HeldDocumentDto>();

    /// <summary>Dirección del comprobante, por la ruta con que se entró. Es el dato del que parte todo
    /// el cálculo; quien construye la petición no puede darle otro valor.</summary>
    private VoucherDirection Direction =>
        Nav.Uri.Contains("/egresos", StringComparison.OrdinalIgnoreCase) ? VoucherDirection.Out : VoucherDirection.In;

    /// <summary>
    /// Each of the following labels and targets is recomputed from the URL on every read, so none
    /// of them needs resetting when the route changes.
    /// </summary>
    private bool IsIn => Direction == VoucherDirection.In;
    private string Title => IsIn ? "Ingresos de inventario" : "Egresos de inventario";
    private string Noun => IsIn ? "ingreso" : "egreso";
    private string Plural => IsIn ? "ingresos" : "egresos";
    /// <summary>
    /// This relative URL serves both as the "new" button's link and as the resume target given to
    /// the held-documents list.
    /// </summary>
    private string SheetUrl => IsIn ? "inventario/ingresos/nuevo" : "inventario/egresos/nuevo";
    /// <summary>
    /// Picks which kind of drafts LoadHeldAsync asks for, so each route shows only its own
    /// direction's drafts.
    /// </summary>
    private HeldDocumentKind HeldKind => IsIn ? HeldDocumentKind.StockIn : HeldDocumentKind.StockOut;
    private string Subtitle => IsIn
        ? "Mercancía que entra sin compra: sobrantes, producción, donaciones, devoluciones de préstamos."
        : "Mercancía que sale sin venta: mermas, daños, vencimientos, consumo interno, muestras.";

    /// <summary>Bodegas activas de la sucursal para los filtros.</summary>
    private IReadOnlyList<WarehouseDto> _warehouses = Array.Empty<WarehouseDto>();

    /// <summary>
    /// Período del listado. Los filtros abren con un período reciente en vez de listar todo el
    /// historial de una vez: el listado crece sin límite y traerlo entero no tiene sentido.
    /// </summary>
    private DateRange _listRange = DocumentFilterBar.Recent();

    /// <summary>El informe arranca con el mes en curso, que es el período natural para un resumen por tipo.</summary>
    private DateRange _reportRange = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);

    /// <summary>Bodega del informe; vacío significa todas.</summary>
    private Guid? _warehouse;

    /// <summary>
    /// Index of the active tab: 0 is the voucher list and 1 is the report. It is not reset when the
    /// direction changes.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Free-text filter passed as is to the voucher query; null means no text filter.
    /// </summary>
    private string? _search;
    /// <summary>
    /// Concept filter; null means all concepts. The selectable options come only from the current
    /// direction's concepts.
    /// </summary>
    private VoucherConcept? _concept;

    /// <summary>Comprobantes anulados del tipo, para marcarlos en el listado y quitarles la acción de anular.</summary>
    private HashSet<Guid> _voided = new();
    /// <summary>
    /// Stays null until a report loads; while null, the KPI cards show no value, the tables show no
    /// rows and export is disabled. A failed reload leaves the previous value in place.
    /// </summary>
    private VoucherReportDto? _report;
    /// <summary>
    /// The direction whose data was last loaded. Both routes lead to this same component, so
    /// parameters can be set again without the direction changing; comparing against this field
    /// skips reloading in that case.
    /// </summary>
    private VoucherDirection? _loadedFor;

    protected override async Task OnParametersSetAsync()
    {
        // When the session lacks the permission, nothing loads and _loadedFor stays unchanged, so
        // a later parameter set tries again.
        if (!Session.Has("inventory.manage") || _loadedFor == Direction) return;
        // Recorded before any await, so a parameter set that arrives while loading is still in
        // progress sees the same direction and does not start a second load.
        _loadedFor = Direction;

        // Concepts differ by direction, so a concept, search or range kept from the other route
        // would filter this list wrongly; they are reset here, while the report period and
        // warehouse are kept.
        _search = null;
        _concept = null;
        _listRange = DocumentFilterBar.Recent();
        _report = null;

        // Las bodegas son para el filtro; un fallo de red no debe romper la página, el filtro queda vacío.
        try
        {
            var all = await Stores.GetMyWarehousesAsync();
            // Only active warehouses are offered in the report's warehouse filter.
            _warehouses = all.Where(w => w.IsActive).ToList();
        }
        catch (ApiException) { }

        await LoadHeldAsync();

        // On the first pass _grid is still null because nothing has rendered yet, and the grid
        // then loads its first page on its own through ServerData. On a later direction change the
        // grid exists and is reloaded explicitly here.
        await LoadReportAsync();
        if (_grid is not null) await _grid.ReloadServerData();
    }

    /// <summary>
    /// Anula el comprobante. La acción registra en sentido contrario por todo el documento: si entró mercancía,
    /// sale de la bodega al mismo costo con el que entró; si salió, vuelve a entrar.
    /// </summary>
    private async Task VoidAsync(VoucherDto v)
    {
        // Typed dialog parameters. Facts summarizes the voucher's header, and Lines lists each
        // line with a "Lote ..." label only when the line has a lot number.
        var parameters = new DialogParameters<StrongConfirmDialog>
        {
            { x => x.Number, v.Number },
            { x => x.Intro, IsIn
                ? $"Todo lo que entró con {v.Number} sale de {v.Warehouse} al mismo costo. Revise el detalle antes de confirmar."
                : $"Todo lo que salió con {v.Number} vuelve a {v.Warehouse} al mismo costo. Revise el detalle antes de confirmar." },
            { x => x.Facts, new List<(string, string)>
            {
                ("Bodega", v.Warehouse),
                ("Fecha", v.OccurredUtc.ToBusinessTime().ToString("g")),
                ("Concepto", VoucherConcepts.Label(v.Concept)),
                ("Observaciones", v.Notes),
                ("Registró", v.User),
                ("Valor al costo", PosState.Money(v.Total))
            } },
            { x => x.Lines, v.Lines.Select(l => new StrongConfirmLine(l.Name, l.Code, l.Quantity, l.LotNumber is null ? null : $"Lote {l.LotNumber}")).ToList() },
            { x => x.ActionText, "Anular " + Noun },
            { x => x.ActionIcon, IconBlock },
            { x => x.Run, async (StrongConfirmResult c) =>
            {
                // If supervisor authorization fails, false goes back to the dialog and no void
                // request is sent. The reason typed in the dialog is passed along to the
                // supervisor prompt.
                var (ok, authorization) = await Supervisor.EnsureAsync("inventory.manage", "Anular " + v.Number, c.Reason);
                if (!ok) return false;

                // The register is optional. If it cannot be resolved, the request still goes out
                // with a null register.
                Guid? register = null;
                try { register = await Terminal.ResolveAsync(); } catch (ApiException) { }

                // The request carries the reason, the supervisor authorization, the register and
                // the number the user retyped in the dialog.
                var result = await Voids.VoidDocumentAsync(new VoidDocumentRequest(
                    VoidKind.Voucher, v.Id, c.Reason, authorization, register, c.ConfirmNumber));

                // The snackbar shows the number the void API returns.
                Snackbar.Add(result.Number + " anulado.", Severity.Success);
                return true;
            } }
        };
        // When the dialog does not report completion, nothing is reloaded.
        if (!await StrongConfirmDialog.ShowAsync(Dialogs, "Anular " + Noun + " " + v.Number, parameters)) return;

        // Reloading the grid makes LoadAsync fetch the void list again, so the row gets its
        // "Anulado" mark and loses its void button. The report is fetched again to match the
        // server after the void.
        await ReloadAsync();
        await LoadReportAsync();
    }

    private async Task<GridData<VoucherDto>> LoadAsync(GridState<VoucherDto> state, CancellationToken ct)
    {
        try
        {
            // Runs on every page load and replaces the whole set with the IDs of all voided
            // vouchers. RenderActions reads this set while the rows render.
            var voided = await Voids.GetVoidsAsync(VoidKind.Voucher, ct);
            _voided = voided.Select(x => x.DocumentId).ToHashSet();

            // Each date is cut to its day with DateOnly, and a missing range or range end becomes
            // an open bound. Paging is by offset: for example, zero-based page 2 at 25 rows gives
            // offset 50 and size 25. One argument is passed as null.
            var page = await VoucherApi.GetVouchersAsync(new VoucherQuery(
                Direction,
                _listRange?.Start is { } s ? DateOnly.FromDateTime(s) : null,
                _listRange?.End is { } e ? DateOnly.FromDateTime(e) : null,
                _concept, null, _search,
                state.Page * state.PageSize, state.PageSize), ct);

            // The server's Total, not the page's item count, drives the pager's "of N" display and
            // its page count.
            return new GridData<VoucherDto> { Items = page.Items, TotalItems = page.Total };
        }
        catch (ApiException ex)
        {
            // The error is shown and the grid is emptied. If the void list loaded before the
            // failure, _voided already holds the new set.
            Snackbar.Add(ex.Message, Severity.Error);
            return new GridData<VoucherDto> { Items = Array.Empty<VoucherDto>(), TotalItems = 0 };
        }
    }

    private async Task ReloadAsync()
    {
        if (_grid is not null) await _grid.ReloadServerData();
    }

    /// <summary>
    /// Shared entry point for the list filters: the given action assigns the filter field, then the
    /// grid reloads so LoadAsync builds its query from the new value.
    /// </summary>
    private async Task SetFilter(Action set)
    {
        set();
        await ReloadAsync();
    }

    private async Task LoadHeldAsync()
    {
        try
        {
            // Held drafts are fetched without cancellation.
            _held = await Held.GetHeldDocumentsAsync(HeldKind, CancellationToken.None);
        }
        catch (ApiException) { _held = Array.Empty<HeldDocumentDto>(); }
    }

    private async Task DiscardAsync(HeldDocumentDto h)
    {
        try
        {
            // The list is refetched from the server after deleting, rather than removing the item
            // locally. If the delete fails, the error is shown and the list is unchanged.
            await Held.DeleteHeldDocumentAsync(h.Id);
            await LoadHeldAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// Called by the report's date picker; the new period is stored before the report reloads.
    /// </summary>
    private async Task ReportRangeChanged(DateRange range)
    {
        _reportRange = range;
        await LoadReportAsync();
    }

    /// <summary>
    /// Called by the report's warehouse select; clearing the select passes null, which asks for all
    /// warehouses.
    /// </summary>
    private async Task WarehouseChanged(Guid? id)
    {
        _warehouse = id;
        await LoadReportAsync();
    }

    private async Task LoadReportAsync()
    {
        // A report is requested only when both ends of the period are set; a half-chosen range
        // keeps the previous report on screen.
        if (_reportRange.Start is not { } start || _reportRange.End is not { } end) return;
        try
        {
            // The dates are cut to their days. _warehouse may be null, in which case no warehouse
            // filter is applied.
            _report = await VoucherApi.GetVoucherReportAsync(Direction,
                DateOnly.FromDateTime(start), DateOnly.FromDateTime(end), _warehouse);
        }
        catch (ApiException ex)
        {
            // On error the message is shown and _report keeps its previous value, so the tables do
            // not go blank.
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>El encabezado del documento abierto en una ventana por encima de la página; sin salir del listado ni perder los filtros.</summary>
    private async Task ShowAsync(VoucherDto v)
    {
        // The dialog title is built from the voucher's own Direction, not the page's route.
        var parameters = new DialogParameters<VoucherDetailDialog> { { x => x.Voucher, v } };
        await Dialogs.ShowAsync<VoucherDetailDialog>(
            VoucherConcepts.Title(v.Direction) + " " + v.Number,
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true, CloseButton = true });
    }

    /// <summary>
    /// Exporta el informe actual como CSV, UTF-8 con BOM para que Excel abra los acentos bien y con
    /// punto y coma para que lo abra con columnas en los separadores al estilo de la región.
    /// </summary>
    private async Task ExportAsync()
    {
        // Without a loaded report there is nothing to export; the button is also disabled in that
        // state.
        if (_report is null) return;
        // Invariant culture writes decimals with a point and no group separators, so numbers stay
        // in one column beside the semicolon separators whatever the UI culture is.
        var culture = CultureInfo.InvariantCulture;

        var sb = new StringBuilder();
        // The first line holds the title and the report period, then a blank-free header row
        // starts the concept section.
        sb.AppendLine($"{Title};{_report.From:yyyy-MM-dd};{_report.To:yyyy-MM-dd}");
        sb.AppendLine("Concepto;Comprobantes;Unidades;Valor");
        foreach (var row in _report.ByConcept)
            sb.AppendLine($"{VoucherConcepts.Label(row.Concept)};{row.Documents};{row.Quantity.ToString(culture)};{row.Total.ToString(culture)}");
        // A blank line separates the concept section from the product section in the same file.
        sb.AppendLine();
        sb.AppendLine("Código;Producto;Unidades;Valor");
        foreach (var row in _report.ByProduct)
            sb.AppendLine($"{row.Code};{row.Name.Replace(';', ',')};{row.Quantity.ToString(culture)};{row.Total.ToString(culture)}");

        // GetBytes does not emit a byte order mark, so the UTF-8 preamble is prepended explicitly.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray();
        // The file name is the direction's plural followed by the report's From and To dates in
        // yyyyMMdd form.
        await Files.DownloadAsync(bytes, $"{Plural}-{_report.From:yyyyMMdd}-{_report.To:yyyyMMdd}.csv", "text/csv");
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page head title follows the direction, like the visible header.
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", Title);
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", Title);
        builder.AddComponentParameter(4, "Subtitle", Subtitle);
        builder.AddComponentParameter(5, "Permission", "inventory.manage");
        // The header's only action is a link to the new-voucher sheet for the current direction.
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudButton>(0);
            header.AddComponentParameter(1, "Variant", Variant.Filled);
            header.AddComponentParameter(2, "Color", Color.Primary);
            header.AddComponentParameter(3, "StartIcon", IconAdd);
            header.AddComponentParameter(4, "Href", SheetUrl);
            header.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Nuevo " + Noun)));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // Without the permission, only the header renders: no drafts, tabs, grid or report.
        if (!Session.Has("inventory.manage")) return;

        // Held drafts appear above the tabs. Resuming one goes to the same sheet URL, and
        // discarding one calls DiscardAsync.
        builder.OpenComponent<HeldDocumentsList>(10);
        builder.AddComponentParameter(11, "Items", _held);
        builder.AddComponentParameter(12, "ResumeUrl", SheetUrl);
        builder.AddComponentParameter(13, "OnDiscard", EventCallback.Factory.Create<HeldDocumentDto>(this, DiscardAsync));
        builder.CloseComponent();

        builder.OpenComponent<MudTabs>(20);
        builder.AddComponentParameter(21, "Elevation", 0);
        builder.AddComponentParameter(22, "Rounded", true);
        builder.AddComponentParameter(23, "ApplyEffectsToContainer", true);
        builder.AddComponentParameter(24, "TabPanelsClass", "pt-4");
        // Two-way binding of the tab index. The callback stores the new index so a re-render does
        // not switch the tabs back.
        builder.AddComponentParameter(25, "ActivePanelIndex", _tab);
        builder.AddComponentParameter(26, "ActivePanelIndexChanged", EventCallback.Factory.Create<int>(this, (int value) => { _tab = value; }));
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<MudTabPanel>(0);
            tabs.AddComponentParameter(1, "Text", "Comprobantes");
            tabs.AddComponentParameter(2, "Icon", IconReceipt);
            // The list and report tabs are rendered by the instance methods RenderList and
            // RenderReport.
            tabs.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderList);
            tabs.CloseComponent();

            tabs.OpenComponent<MudTabPanel>(10);
            tabs.AddComponentParameter(11, "Text", "Informe");
            tabs.AddComponentParameter(12, "Icon", IconChart);
            tabs.AddComponentParameter(13, "ChildContent", (RenderFragment)RenderReport);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>Pestaña de comprobantes: filtros y listado paginado en el servidor.</summary>
    private void RenderList(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DocumentFilterBar>(0);
        builder.AddComponentParameter(1, "Range", _listRange);
        // Each filter change goes through SetFilter, so assigning the field and reloading the grid
        // always happen together.
        builder.AddComponentParameter(2, "RangeChanged", EventCallback.Factory.Create<DateRange>(this, r => SetFilter(() => _listRange = r)));
        builder.AddComponentParameter(3, "SearchChanged", EventCallback.Factory.Create<string>(this, t => SetFilter(() => _search = t)));
        builder.AddComponentParameter(4, "Placeholder", "Número, producto u observación");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(filters =>
        {
            filters.OpenComponent<MudSelect<VoucherConcept?>>(0);
            filters.AddComponentParameter(1, "Value", _concept);
            filters.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<VoucherConcept?>(this, v => SetFilter(() => _concept = v)));
            filters.AddComponentParameter(3, "Label", "Concepto");
            filters.AddComponentParameter(4, "Variant", Variant.Outlined);
            filters.AddComponentParameter(5, "Margin", Margin.Dense);
            filters.AddComponentParameter(6, "Clearable", true);
            filters.AddComponentParameter(7, "ChildContent", (RenderFragment)(items =>
            {
                // Only the concepts that belong to the current direction are offered.
                foreach (var concept in VoucherConcepts.For(Direction))
                {
                    items.OpenComponent<MudSelectItem<VoucherConcept?>>(0);
                    items.AddComponentParameter(1, "Value", (VoucherConcept?)concept);
                    items.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, VoucherConcepts.Label(concept))));
                    items.CloseComponent();
                }
            }));
            filters.CloseComponent();

            filters.OpenComponent<MudIconButton>(10);
            filters.AddComponentParameter(11, "Icon", IconRefresh);
            filters.AddComponentParameter(12, "aria-label", "Actualizar");
            // The refresh button reloads only the grid page, not the drafts or the report.
            filters.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadAsync));
            filters.CloseComponent();
        }));
        // Keying the filter bar by direction makes Blazor discard it and build a new one when the
        // route changes, so text typed for one direction does not carry over after the fields are
        // reset.
        builder.SetKey(Direction);
        builder.CloseComponent();

        builder.OpenComponent<MudDataGrid<VoucherDto>>(10);
        // The grid calls LoadAsync whenever it needs a page, whether on first render, on a pager
        // change or on ReloadServerData.
        builder.AddComponentParameter(11, "ServerData", new Func<GridState<VoucherDto>, CancellationToken, Task<GridData<VoucherDto>>>(LoadAsync));
        builder.AddComponentParameter(12, "Hover", true);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Elevation", 0);
        builder.AddComponentParameter(15, "Class", "nx-grid");
        // Clicking a row opens the detail dialog without leaving the page.
        builder.AddComponentParameter(16, "RowClick", EventCallback.Factory.Create<DataGridRowClickEventArgs<VoucherDto>>(this, e => ShowAsync(e.Item)));
        builder.AddComponentParameter(17, "RowStyle", "cursor:pointer");
        // Sorting is turned off; LoadAsync reads only the page number and page size from the grid
        // state.
        builder.AddComponentParameter(18, "SortMode", SortMode.None);
        builder.AddComponentParameter(19, "Columns", (RenderFragment)RenderColumns);
        builder.AddComponentParameter(20, "NoRecordsContent", (RenderFragment)(empty =>
        {
            empty.OpenComponent<MudText>(0);
            empty.AddComponentParameter(1, "Class", "pa-6");
            empty.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, "No hay " + Plural + " con estos filtros.")));
            empty.CloseComponent();
        }));
        builder.AddComponentParameter(21, "LoadingContent", (RenderFragment)(loading =>
        {
            // While a page loads, four skeleton rows stand in for the data.
            for (var i = 0; i < 4; i++)
            {
                loading.OpenComponent<MudSkeleton>(0);
                loading.AddComponentParameter(1, "Height", "40px");
                loading.AddComponentParameter(2, "Class", "mx-4");
                loading.CloseComponent();
            }
        }));
        builder.AddComponentParameter(22, "PagerContent", (RenderFragment)(pager =>
        {
            pager.OpenComponent<MudDataGridPager<VoucherDto>>(0);
            // Page sizes offered in the pager. The chosen size reaches LoadAsync through
            // state.PageSize.
            pager.AddComponentParameter(1, "PageSizeOptions", new[] { 25, 50, 100 });
            pager.AddComponentParameter(2, "InfoFormat", "{first_item}-{last_item} de {all_items}");
            pager.AddComponentParameter(3, "RowsPerPageString", "Filas por página:");
            pager.CloseComponent();
        }));
        // Captures the grid instance into _grid so ReloadAsync and OnParametersSetAsync can
        // trigger reloads.
        builder.AddComponentReferenceCapture(23, grid => _grid = (MudDataGrid<VoucherDto>)grid);
        builder.CloseComponent();
    }

    private void RenderColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PropertyColumn<VoucherDto, string>>(0);
        builder.AddComponentParameter(1, "Property", (Expression<Func<VoucherDto, string>>)(v => v.Number));
        builder.AddComponentParameter(2, "Title", "Número");
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<VoucherDto>>(10);
        builder.AddComponentParameter(11, "Title", "Fecha");
        builder.AddComponentParameter(12, "CellTemplate", (RenderFragment<CellContext<VoucherDto>>)(context => cell =>
            cell.AddContent(0, context.Item.OccurredUtc.ToBusinessTime().ToString("g"))));
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<VoucherDto>>(20);
        builder.AddComponentParameter(21, "Title", "Concepto");
        builder.AddComponentParameter(22, "CellTemplate", (RenderFragment<CellContext<VoucherDto>>)(context => cell =>
            cell.AddContent(0, VoucherConcepts.Label(context.Item.Concept))));
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<VoucherDto>>(30);
        builder.AddComponentParameter(31, "Title", "Productos");
        builder.AddComponentParameter(32, "CellTemplate", (RenderFragment<CellContext<VoucherDto>>)(context => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "nx-ellipsis");
            // Lines are joined into one cell as "name × quantity" pairs separated by commas; the
            // nx-ellipsis class holds it to a single row.
            cell.AddContent(2, string.Join(", ", context.Item.Lines.Select(l => l.Name + " × " + PosState.Qty(l.Quantity))));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<VoucherDto, string>>(40);
        builder.AddComponentParameter(41, "Property", (Expression<Func<VoucherDto, string>>)(v => v.Warehouse));
        builder.AddComponentParameter(42, "Title", "Bodega");
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<VoucherDto>>(50);
        builder.AddComponentParameter(51, "Title", "Valor al costo");
        builder.AddComponentParameter(52, "HeaderStyle", "text-align:right");
        builder.AddComponentParameter(53, "CellStyle", "text-align:right");
        builder.AddComponentParameter(54, "CellTemplate", (RenderFragment<CellContext<VoucherDto>>)(context => cell =>
        {
            cell.OpenElement(0, "span");
            cell.AddAttribute(1, "class", "nx-money");
            cell.AddContent(2, PosState.Money(context.Item.Total));
            cell.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<PropertyColumn<VoucherDto, string>>(60);
        builder.AddComponentParameter(61, "Property", (Expression<Func<VoucherDto, string>>)(v => v.User));
        builder.AddComponentParameter(62, "Title", "Usuario");
        builder.CloseComponent();

        builder.OpenComponent<TemplateColumn<VoucherDto>>(70);
        builder.AddComponentParameter(71, "CellStyle", "text-align:right");
        // The actions column has no title and delegates each cell to RenderActions.
        builder.AddComponentParameter(72, "CellTemplate", (RenderFragment<CellContext<VoucherDto>>)(context => cell => RenderActions(cell, context.Item)));
        builder.CloseComponent();
    }

    /// <summary>Marca de anulado y acciones de la fila; el clic en ellas no abre el detalle.</summary>
    private void RenderActions(RenderTreeBuilder builder, VoucherDto item)
    {
        // Void status comes from the set loaded by the most recent LoadAsync call.
        var voided = _voided.Contains(item.Id);
        if (voided)
        {
            builder.OpenComponent<MudChip<string>>(0);
            builder.AddComponentParameter(1, "Size", (Size?)Size.Small);
            builder.AddComponentParameter(2, "Color", (Color?)Color.Error);
            builder.AddComponentParameter(3, "Variant", (Variant?)Variant.Outlined);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Anulado")));
            builder.CloseComponent();
        }

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "nx-row-actions");
        // Stopping propagation on this wrapper keeps clicks on the print and void buttons from
        // also firing RowClick and opening the detail dialog.
        builder.AddEventStopPropagationAttribute(12, "onclick", true);

        builder.OpenComponent<MudTooltip>(13);
        builder.AddComponentParameter(14, "Text", "Ver, imprimir o guardar el documento");
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(tip =>
        {
            tip.OpenComponent<MudIconButton>(0);
            tip.AddComponentParameter(1, "Icon", IconPrint);
            tip.AddComponentParameter(2, "Size", Size.Small);
            tip.AddComponentParameter(3, "aria-label", "Documento " + item.Number);
            // The print button previews the voucher using the designed document templates.
            tip.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DocumentPreview.VoucherAsync(Dialogs, Designs, item)));
            tip.CloseComponent();
        }));
        builder.CloseComponent();

        // A voided voucher keeps only the print action, so it cannot be voided twice from this
        // list.
        if (!voided)
        {
            builder.AddMarkupContent(20, "<span class=\"nx-row-actions-sep\" aria-hidden=\"true\"></span>");
            builder.OpenComponent<MudButton>(21);
            builder.AddComponentParameter(22, "Size", Size.Small);
            builder.AddComponentParameter(23, "Variant", Variant.Outlined);
            builder.AddComponentParameter(24, "Color", Color.Error);
            builder.AddComponentParameter(25, "StartIcon", IconBlock);
            builder.AddComponentParameter(26, "aria-label", "Anular " + item.Number);
            builder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VoidAsync(item)));
            builder.AddComponentParameter(28, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Anular")));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>Pestaña de informe: período, bodega, indicadores y totales por concepto y por producto.</summary>
    private void RenderReport(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-toolbar nx-filterbar");

        builder.OpenComponent<MudDateRangePicker>(2);
        // Changes from the date picker go through ReportRangeChanged, which reloads the report
        // only once both dates are set.
        builder.AddComponentParameter(3, "DateRange", _reportRange);
        builder.AddComponentParameter(4, "DateRangeChanged", EventCallback.Factory.Create<DateRange>(this, ReportRangeChanged));
        builder.AddComponentParameter(5, "Label", "Periodo");
        builder.AddComponentParameter(6, "Variant", Variant.Outlined);
        builder.AddComponentParameter(7, "Margin", Margin.Dense);
        builder.AddComponentParameter(8, "DateFormat", "dd/MM/yyyy");
        builder.AddComponentParameter(9, "Class", "nx-range");
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<Guid?>>(10);
        builder.AddComponentParameter(11, "Value", _warehouse);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, WarehouseChanged));
        builder.AddComponentParameter(13, "Label", "Bodega");
        builder.AddComponentParameter(14, "Variant", Variant.Outlined);
        builder.AddComponentParameter(15, "Margin", Margin.Dense);
        builder.AddComponentParameter(16, "Clearable", true);
        builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(items =>
        {
            // Each option shows the warehouse name and its branch, with the warehouse ID as the
            // value.
            foreach (var w in _warehouses)
            {
                items.OpenComponent<MudSelectItem<Guid?>>(0);
                items.AddComponentParameter(1, "Value", (Guid?)w.Id);
                items.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(0, w.Name);
                    text.AddMarkupContent(1, " · ");
                    text.AddContent(2, w.BranchName);
                }));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(20);
        builder.AddComponentParameter(21, "Variant", Variant.Outlined);
        builder.AddComponentParameter(22, "StartIcon", IconDownload);
        // Export stays disabled until some report has loaded.
        builder.AddComponentParameter(23, "Disabled", _report is null);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Exportar CSV")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "nx-kpis");

        builder.OpenComponent<KpiCard>(32);
        builder.AddComponentParameter(33, "Label", "Comprobantes");
        // With no report, the null-conditional operator yields a null value and the card shows
        // nothing.
        builder.AddComponentParameter(34, "Value", _report?.Documents.ToString("N0"));
        builder.AddComponentParameter(35, "Icon", IconReceipt);
        builder.CloseComponent();

        builder.OpenComponent<KpiCard>(40);
        builder.AddComponentParameter(41, "Label", "Unidades");
        builder.AddComponentParameter(42, "Value", _report is null ? null : PosState.Qty(_report.Quantity));
        builder.AddComponentParameter(43, "Icon", IconLayers);
        builder.AddComponentParameter(44, "Tone", "success");
        builder.CloseComponent();

        builder.OpenComponent<KpiCard>(50);
        builder.AddComponentParameter(51, "Label", "Valor al costo");
        builder.AddComponentParameter(52, "Value", _report is null ? null : PosState.Money(_report.Total));
        builder.AddComponentParameter(53, "Icon", IconPayments);
        builder.AddComponentParameter(54, "Tone", "accent");
        builder.CloseComponent();

        builder.CloseElement();

        // At the md breakpoint the two sections split the 12-column grid 5 and 7; on xs each takes
        // the full width.
        builder.OpenComponent<MudGrid>(60);
        builder.AddComponentParameter(61, "ChildContent", (RenderFragment)(grid =>
        {
            // Regions give each RenderSection call its own sequence-number scope, because both
            // calls reuse the same numbers starting at 0.
            grid.OpenRegion(0);
            RenderSection(grid, 5, "Por concepto", IconCategory, RenderConceptTable);
            grid.CloseRegion();

            grid.OpenRegion(1);
            RenderSection(grid, 7, "Por producto", IconInventory, RenderProductTable);
            grid.CloseRegion();
        }));
        builder.CloseComponent();
    }

    /// <summary>Tarjeta del informe con su título y una tabla compacta.</summary>
    private static void RenderSection(RenderTreeBuilder builder, int md, string title, string icon, RenderFragment table)
    {
        // Static helper: it wraps any table fragment in a grid item, a card and a titled section.
        // The md value sets the item's width at the medium breakpoint.
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "md", md);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudPaper>(0);
            item.AddComponentParameter(1, "Elevation", 0);
            item.AddComponentParameter(2, "Class", "nx-card pa-4");
            item.AddComponentParameter(3, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<FormSection>(0);
                paper.AddComponentParameter(1, "Title", title);
                paper.AddComponentParameter(2, "Icon", icon);
                paper.AddComponentParameter(3, "ChildContent", (RenderFragment)(section =>
                {
                    section.OpenComponent<MudSimpleTable>(0);
                    section.AddComponentParameter(1, "Dense", true);
                    section.AddComponentParameter(2, "Elevation", 0);
                    section.AddComponentParameter(3, "ChildContent", table);
                    section.CloseComponent();
                }));
                paper.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderConceptTable(RenderTreeBuilder builder)
    {
        // The header row is static markup; the body rows come from the report's concept totals.
        builder.AddMarkupContent(0, "<thead><tr><th>Concepto</th><th class=\"num\">Comprob.</th><th class=\"num\">Unidades</th><th class=\"num\">Valor</th></tr></thead>");
        builder.OpenElement(1, "tbody");
        // With no report, the body stays empty and shows no message. The "no movements" row
        // appears only when a loaded report has an empty list.
        foreach (var row in _report?.ByConcept ?? Array.Empty<VoucherConceptTotalDto>())
        {
            builder.OpenElement(2, "tr");
            builder.OpenElement(3, "td");
            builder.AddContent(4, VoucherConcepts.Label(row.Concept));
            builder.CloseElement();
            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "class", "num");
            builder.AddContent(7, row.Documents);
            builder.CloseElement();
            builder.OpenElement(8, "td");
            builder.AddAttribute(9, "class", "num");
            builder.AddContent(10, PosState.Qty(row.Quantity));
            builder.CloseElement();
            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "num nx-money");
            builder.AddContent(13, PosState.Money(row.Total));
            builder.CloseElement();
            builder.CloseElement();
        }
        // The pattern matches only a list that exists and has no items, so a null report does not
        // show this message.
        if (_report?.ByConcept is { Count: 0 })
            builder.AddMarkupContent(14, "<tr><td colspan=\"4\" class=\"nx-text-muted\">Sin movimientos en el periodo.</td></tr>");
        builder.CloseElement();
    }

    private void RenderProductTable(RenderTreeBuilder builder)
    {
        // Same layout as the concept table, but rows come from the product totals and are labeled
        // by code and name.
        builder.AddMarkupContent(0, "<thead><tr><th>Código</th><th>Producto</th><th class=\"num\">Unidades</th><th class=\"num\">Valor</th></tr></thead>");
        builder.OpenElement(1, "tbody");
        foreach (var row in _report?.ByProduct ?? Array.Empty<VoucherProductTotalDto>())
        {
            builder.OpenElement(2, "tr");
            builder.OpenElement(3, "td");
            builder.AddContent(4, row.Code);
            builder.CloseElement();
            builder.OpenElement(5, "td");
            builder.AddContent(6, row.Name);
            builder.CloseElement();
            builder.OpenElement(7, "td");
            builder.AddAttribute(8, "class", "num");
            builder.AddContent(9, PosState.Qty(row.Quantity));
            builder.CloseElement();
            builder.OpenElement(10, "td");
            builder.AddAttribute(11, "class", "num nx-money");
            builder.AddContent(12, PosState.Money(row.Total));
            builder.CloseElement();
            builder.CloseElement();
        }
        // As in the concept table, the empty message needs a loaded report with no product rows.
        if (_report?.ByProduct is { Count: 0 })
            builder.AddMarkupContent(13, "<tr><td colspan=\"4\" class=\"nx-text-muted\">Sin movimientos en el periodo.</td></tr>");
        builder.CloseElement();
    }

    /// <summary>
    /// These constants hold inline SVG markup, which is passed as Icon and StartIcon values to the
    /// MudBlazor components above.
    /// </summary>
    private const string IconAdd = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    private const string IconReceipt = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z\"/><path d=\"M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z\"/><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z\"/><circle cx=\"17\" cy=\"8\" r=\"1\"/><circle cx=\"17\" cy=\"11\" r=\"1\"/></g>";

    private const string IconRefresh = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M17.65 6.35c-1.63-1.63-3.94-2.57-6.48-2.31-3.67.37-6.69 3.35-7.1 7.02C3.52 15.91 7.27 20 12 20c3.19 0 5.93-1.87 7.21-4.56.32-.67-.16-1.44-.9-1.44-.37 0-.72.2-.88.53-1.13 2.43-3.84 3.97-6.8 3.31-2.22-.49-4.01-2.3-4.48-4.52C5.31 9.44 8.26 6 12 6c1.66 0 3.14.69 4.22 1.78l-1.51 1.51c-.63.63-.19 1.71.7 1.71H19c.55 0 1-.45 1-1V6.41c0-.89-1.08-1.34-1.71-.71l-.64.65z\"/>";

    private const string IconPrint = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 8H5c-1.66 0-3 1.34-3 3v4c0 1.1.9 2 2 2h2v2c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2v-2h2c1.1 0 2-.9 2-2v-4c0-1.66-1.34-3-3-3zm-4 11H9c-.55 0-1-.45-1-1v-4h8v4c0 .55-.45 1-1 1zm4-7c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zm-2-9H7c-.55 0-1 .45-1 1v2c0 .55.45 1 1 1h10c.55 0 1-.45 1-1V4c0-.55-.45-1-1-1z\"/>";

    private const string IconBlock = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM4 12c0-4.42 3.58-8 8-8 1.85 0 3.55.63 4.9 1.69L5.69 16.9C4.63 15.55 4 13.85 4 12zm8 8c-1.85 0-3.55-.63-4.9-1.69L18.31 7.1C19.37 8.45 20 10.15 20 12c0 4.42-3.58 8-8 8z\"/>";

    private const string IconChart = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M6,20L6,20c1.1,0,2-0.9,2-2v-7c0-1.1-0.9-2-2-2h0c-1.1,0-2,0.9-2,2v7C4,19.1,4.9,20,6,20z\"/><path d=\"M16,15v3c0,1.1,0.9,2,2,2h0c1.1,0,2-0.9,2-2v-3c0-1.1-0.9-2-2-2h0C16.9,13,16,13.9,16,15z\"/><path d=\"M12,20L12,20c1.1,0,2-0.9,2-2V6c0-1.1-0.9-2-2-2h0c-1.1,0-2,0.9-2,2v12C10,19.1,10.9,20,12,20z\"/></g></g>";

    private const string IconDownload = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16.59 9H15V4c0-.55-.45-1-1-1h-4c-.55 0-1 .45-1 1v5H7.41c-.89 0-1.34 1.08-.71 1.71l4.59 4.59c.39.39 1.02.39 1.41 0l4.59-4.59c.63-.63.19-1.71-.7-1.71zM5 19c0 .55.45 1 1 1h12c.55 0 1-.45 1-1s-.45-1-1-1H6c-.55 0-1 .45-1 1z\"/>";

    private const string IconLayers = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12.6 18.06c-.36.28-.87.28-1.23 0l-6.15-4.78c-.36-.28-.86-.28-1.22 0-.51.4-.51 1.17 0 1.57l6.76 5.26c.72.56 1.73.56 2.46 0l6.76-5.26c.51-.4.51-1.17 0-1.57l-.01-.01c-.36-.28-.86-.28-1.22 0l-6.15 4.79zm.63-3.02l6.76-5.26c.51-.4.51-1.18 0-1.58l-6.76-5.26c-.72-.56-1.73-.56-2.46 0L4.01 8.21c-.51.4-.51 1.18 0 1.58l6.76 5.26c.72.56 1.74.56 2.46-.01z\"/>";

    private const string IconPayments = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";

    private const string IconCategory = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.15 3.4L7.43 9.48c-.41.66.07 1.52.85 1.52h7.43c.78 0 1.26-.86.85-1.52L12.85 3.4c-.39-.64-1.31-.64-1.7 0z\"/><circle cx=\"17.5\" cy=\"17.5\" r=\"4.5\"/><path d=\"M4 21.5h6c.55 0 1-.45 1-1v-6c0-.55-.45-1-1-1H4c-.55 0-1 .45-1 1v6c0 .55.45 1 1 1z\"/>";

    private const string IconInventory = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>";
}
