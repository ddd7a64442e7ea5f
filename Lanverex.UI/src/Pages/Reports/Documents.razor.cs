/*
 * Shows a paged, filterable list of sale documents and lets the user export the filtered set, open
 * one document's detail, or start a return. Each filter control writes to a private field and
 * calls ReloadAsync, which asks the captured MudDataGrid to reload. The grid then calls LoadAsync,
 * which builds a SalesQuery from those fields through Query and fetches one page from IPosClient.
 * BuildExportAsync reuses Query to page through the same slice, capped at 20,000 rows, and shapes
 * it into an ExportRequest. The static label, sign and status helpers feed both grid cells and
 * export rows, so both show the same text. When the EInvoicing module is present, extra document
 * kinds, a DIAN selector and the Estado column appear.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Sales;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// The page is mapped at two routes, and both render this same component with the same filter
/// defaults.
/// </summary>
[RequirePermission("reports.view")]
[Route("/ventas/documentos"), Route("/reportes/documentos")]
public class Documents : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    /// <summary>
    /// GetSalesAsync on this client is the only source of rows, for both the grid pages and the
    /// export pages.
    /// </summary>
    [Inject] private IPosClient Pos { get; set; } = default!;
    /// <summary>
    /// The session is read for the EInvoicing module and for the "sales.create" permission that
    /// shows the Devolución button.
    /// </summary>
    [Inject] private ClientSession Session { get; set; } = default!;
    /// <summary>
    /// This is evaluated on every access. It controls the extra Kinds entries, the DIAN selector,
    /// the Estado column and the header subtitle.
    /// </summary>
    private bool EInvoicing => Session.HasModule("EInvoicing");

    /// <summary>
    /// The range starts as today to today, and Query also uses today for either end the picker
    /// leaves null.
    /// </summary>
    private DateRange _range = new(DateTime.Today, DateTime.Today);
    /// <summary>
    /// This holds one of the Value strings in Kinds. Query maps it to Type or Kind, and
    /// BuildExportAsync looks its label up by that value.
    /// </summary>
    private string _kind = "all";
    /// <summary>
    /// This is "all", "yes" or "no", set by the DIAN selector. Query turns "yes" into Electronic
    /// true, "no" into false, and anything else into null.
    /// </summary>
    private string _dian = "all";
    /// <summary>
    /// This stays null until the grid's reference capture runs after the first render, which is why
    /// ReloadAsync null-checks it.
    /// </summary>
    private MudDataGrid<SaleSummaryDto> _grid = default!;
    /// <summary>
    /// This is updated on every keystroke through ValueChanged, but the grid reloads only when the
    /// 350 ms debounce elapses.
    /// </summary>
    private string? _search;
    private string? _cashier;
    /// <summary>
    /// This is set by the component reference capture and used only to add the scope's Notes() to
    /// the export header. It can still be null before the first render.
    /// </summary>
    private SalesScopeFilter _scopeFilter = default!;
    /// <summary>
    /// All three values start null. Query passes its RegisterId, BranchId and SellerId straight
    /// through to the request.
    /// </summary>
    private SalesScope _scope = new(null, null, null);
    /// <summary>
    /// This is the server's total match count from the last grid load, shown as "N documentos" in
    /// the toolbar outside the grid.
    /// </summary>
    private int _total;

    /// <summary>
    /// Order matters here. Without EInvoicing only the first three entries (all, sales, returns)
    /// are offered, so electronic kinds must stay after them. BuildExportAsync uses First on Value,
    /// so _kind must always match one of these entries.
    /// </summary>
    private static readonly (string Value, string Label)[] Kinds =
    [
        ("all", "Todos"), ("sales", "Ventas"), ("returns", "Devoluciones"),
        ("pos", "Documento POS electrónico"), ("invoice", "Factura electrónica"),
        ("credit", "Nota crédito"), ("adjust", "Nota de ajuste POS"),
    ];

    /// <summary>
    /// This SVG path markup is passed as the AdornmentIcon of the search field.
    /// </summary>
    private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.590-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// Each handler stores the new value before reloading, so the grid's next LoadAsync call reads
    /// the updated filter through Query.
    /// </summary>
    private Task RangeChanged(DateRange r) { _range = r; return ReloadAsync(); }
    private Task KindChanged(string k) { _kind = k; return ReloadAsync(); }
    private Task DianChanged(string d) { _dian = d; return ReloadAsync(); }
    private Task ScopeChanged(SalesScope s) { _scope = s; return ReloadAsync(); }
    /// <summary>
    /// Before the grid reference is captured there is nothing to reload, so this returns an already
    /// completed task.
    /// </summary>
    private Task ReloadAsync() => _grid?.ReloadServerData() ?? Task.CompletedTask;

    /// <summary>
    /// Each kind value fills either Type (sales, returns) or Kind (pos, invoice, credit,
    /// adjust), never both. "all" leaves both null. A missing range end falls back to today. Blank
    /// search or cashier text becomes null so it doesn't filter, and other text is trimmed.
    /// </summary>
    private SalesQuery Query(int skip, int take) => new(
        DateOnly.FromDateTime(_range.Start ?? DateTime.Today),
        DateOnly.FromDateTime(_range.End ?? DateTime.Today),
        string.IsNullOrWhiteSpace(_search) ? null : _search.Trim(),
        skip, take,
        Type: _kind is "sales" ? SaleType.Sale : _kind is "returns" ? SaleType.Return : null,
        Electronic: _dian is "yes" ? true : _dian is "no" ? false : null,
        Kind: _kind is "pos" ? EDocKind.PosEquivalent
            : _kind is "invoice" ? EDocKind.Invoice
            : _kind is "credit" ? EDocKind.CreditNote
            : _kind is "adjust" ? EDocKind.PosAdjustmentNote : null,
        RegisterId: _scope.RegisterId,
        Cashier: string.IsNullOrWhiteSpace(_cashier) ? null : _cashier.Trim(),
        BranchId: _scope.BranchId, SellerId: _scope.SellerId);

    /// <summary>
    /// The grid supplies a zero-based page index and a page size, which become skip and take. For
    /// example, page 2 with 25 rows gives skip 50 and take 25.
    /// </summary>
    private async Task<GridData<SaleSummaryDto>> LoadAsync(GridState<SaleSummaryDto> state, CancellationToken ct)
    {
        try
        {
            // The grid's cancellation token is passed on, so the grid can cancel a load it no
            // longer needs.
            var res = await Pos.GetSalesAsync(Query(state.Page * state.PageSize, state.PageSize), ct);
            _total = res.Total;
            // The count text sits outside the grid, so the component must re-render itself for the
            // new _total to show.
            StateHasChanged();
            return new GridData<SaleSummaryDto> { Items = res.Items, TotalItems = res.Total };
        }
        catch (ApiException ex)
        {
            // An API error shows its message and returns an empty page, so the grid shows
            // NoRecordsContent instead of stale rows. Other exception types are not caught here.
            Snackbar.Add(ex.Message, Severity.Error);
            return new GridData<SaleSummaryDto> { Items = [], TotalItems = 0 };
        }
    }

    // Toda referencia fiscal muestra el número electrónico DIAN cuando lo tiene.
    internal static string DocNumber(SaleSummaryDto s) => s.ElectronicNumber ?? s.Number;
    /// <summary>
    /// Returns are negated so that sums net them against sales. For example, a sale of 100,000 and
    /// a return of 30,000 give a footer of 70,000. The grid's Total column and the export use this
    /// same value.
    /// </summary>
    private static decimal Signed(SaleSummaryDto s) => s.Type == SaleType.Return ? -s.Total : s.Total;

    /// <summary>
    /// An electronic kind always takes precedence. Without one, the label depends only on the
    /// return flag and on whether the current country format uses fiscal printers. StatusText and
    /// the export's Tipo column reuse this label.
    /// </summary>
    internal static string KindLabel(SaleSummaryDto s)
    {
        var label = s.ElectronicKind switch
        {
            EDocKind.Invoice => "Factura electrónica",
            EDocKind.PosEquivalent => "Documento POS electrónico",
            EDocKind.CreditNote => "Nota crédito",
            EDocKind.PosAdjustmentNote => "Nota de ajuste POS",
            _ => null,
        };
        if (label != null)
            return label;
        // Factura normal: cada país la llama distinto.
        if (CountryFormat.Current.FiscalPrinters)
            return s.Type == SaleType.Return ? "Devolución" : "Venta";
        return s.Type == SaleType.Return ? "Devolución POS" : "Documento POS";
    }

    /// <summary>
    /// The icon checks the electronic kind before the return flag, so an electronic return gets the
    /// electronic icon. Otherwise a return gets the second icon and everything else gets the third.
    /// </summary>
    private static string KindIcon(SaleSummaryDto s) => s.ElectronicKind is not null
        ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11.19 1.36l-7 3.11C3.47 4.79 3 5.51 3 6.3V11c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V6.3c0-.79-.47-1.51-1.19-1.83l-7-3.11c-.51-.23-1.11-.23-1.62 0zm-1.9 14.93L6.7 13.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l5.88-5.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-6.59 6.59c-.38.39-1.02.39-1.41 0z\"/>"
        : s.Type == SaleType.Return
            ? "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-7 0c.55 0 1 .45 1 1s-.45 1-1 1-1-.45-1-1 .45-1 1-1zm4 12h-4v3l-4.65-4.65c-.2-.2-.2-.51 0-.71L12 8v3h4v4z\"/>"
            : "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    /// <summary>
    /// The order here is the reverse of KindIcon: the return flag is checked first, so any return
    /// is coloured Error even when it is electronic.
    /// </summary>
    private static Color KindColor(SaleSummaryDto s) => s.Type == SaleType.Return ? Color.Error
        : s.ElectronicKind is not null ? Color.Primary : Color.Default;

    /// <summary>
    /// Any status other than Accepted, Rejected or Sent, including values not listed here, is
    /// labelled "Pendiente".
    /// </summary>
    internal static string StatusLabel(EDocStatus st) => st switch
    {
        EDocStatus.Accepted => "Aceptado",
        EDocStatus.Rejected => "Rechazado",
        EDocStatus.Sent => "Enviado",
        _ => "Pendiente",
    };
    /// <summary>
    /// This joins the kind and status labels, for example "Factura electrónica · Aceptado", for the
    /// Estado chip and the export column.
    /// </summary>
    private static string StatusText(SaleSummaryDto s, EDocStatus st) => KindLabel(s) + " · " + StatusLabel(st);
    /// <summary>
    /// Sent and every unlisted status share the Warning colour, so only Accepted and Rejected stand
    /// out.
    /// </summary>
    internal static Color StatusColor(EDocStatus st) => st switch
    {
        EDocStatus.Accepted => Color.Success,
        EDocStatus.Rejected => Color.Error,
        _ => Color.Warning,
    };

    // Exporta el MISMO recorte que está viendo (tipo, DIAN, sucursal,
    // vendedor, caja, cajero, búsqueda).
    private async Task<ExportRequest?> BuildExportAsync(ExportFormat format)
    {
        // Rows are collected across pages of 500, using the current row count as skip so that each
        // request continues where the previous one ended.
        var rows = new List<SaleSummaryDto>();
        // 40 pages of 500 reach this cap exactly. The while condition then stops the loop even if
        // the server reports more rows.
        const int maxExport = 20_000;            // tope duro del export
        while (rows.Count < maxExport)
        {
            var page = await Pos.GetSalesAsync(Query(rows.Count, 500));
            rows.AddRange(page.Items);
            // The loop also ends on a short page or once the server's Total is reached. For
            // example, with Total 1,234 it fetches 500, 500 and 234 rows and stops after the
            // third, shorter page.
            if (page.Items.Count < 500 || rows.Count >= page.Total) break;
        }
        // When nothing matches, the user gets an informational message and null is returned, so no
        // export request is built.
        if (rows.Count == 0)
        {
            Snackbar.Add("No hay documentos para exportar con estos filtros.", Severity.Info);
            return null;
        }

        // The period is always the first header note. Each later note is added only when its
        // filter differs from the default, so the file records the slice it came from.
        var filters = new List<string> { Export.Period(_range.Start, _range.End) };
        // The label comes from Kinds, so the note reads the same as the option chosen in the
        // select.
        if (_kind != "all") filters.Add("Tipo: " + Kinds.First(k => k.Value == _kind).Label);
        if (_dian != "all") filters.Add(_dian == "yes" ? "Solo electrónicos" : "Solo POS");
        // This is skipped while the scope filter reference has not been captured yet.
        if (_scopeFilter != null) filters.AddRange(_scopeFilter.Notes());
        if (!string.IsNullOrWhiteSpace(_cashier)) filters.Add("Cajero: " + _cashier);
        if (!string.IsNullOrWhiteSpace(_search)) filters.Add("Búsqueda: " + _search);

        // Each row array and the footer must list exactly nine values in the same order as the
        // nine columns. The footer holds the document count in the first cell and the signed total
        // in the last. The customer document is blanked for the same fixed value the grid hides.
        return new ExportRequest(format, "Documentos",
            new[]
            {
                new ExportColumn("Número", ExportColumnKind.Text),
                new ExportColumn("Tipo", ExportColumnKind.Text),
                new ExportColumn("Fecha", ExportColumnKind.Date),
                new ExportColumn("Cliente", ExportColumnKind.Text),
                new ExportColumn("Documento", ExportColumnKind.Text),
                new ExportColumn("Cajero", ExportColumnKind.Text),
                new ExportColumn("Caja", ExportColumnKind.Text),
                new ExportColumn("Estado", ExportColumnKind.Text),
                new ExportColumn("Total", ExportColumnKind.Money),
            },
            rows.Select(s => (IReadOnlyList<string>)new[]
            {
                DocNumber(s),
                KindLabel(s),
                Export.Date(BusinessTime.ToBusinessTime(s.IssuedUtc)),
                s.CustomerName,
                s.CustomerDocument == "222222222222" ? "" : s.CustomerDocument,
                s.Cashier,
                s.Register,
                s.ElectronicStatus is { } es ? StatusText(s, es) : "Sin DIAN",
                Export.Money(Signed(s)),
            }).ToList(),
            filters,
            [$"{rows.Count} documentos", null, null, null, null, null, null, null, Export.Money(rows.Sum(Signed))]);
    }

    /// <summary>
    /// The row holds only a summary, so the full sale is fetched by Id before the detail dialog
    /// opens.
    /// </summary>
    private async Task OpenAsync(SaleSummaryDto s)
    {
        try
        {
            var sale = await Pos.GetSaleAsync(s.Id);
            // The dialog title uses the electronic number when there is one, matching DocNumber.
            // OnChanged reloads the grid so edits made in the dialog appear in the list.
            await Dialogs.ShowAsync<SaleDetailDialog>(sale.ElectronicNumber ?? sale.Number, new DialogParameters<SaleDetailDialog>
            {
                { x => x.Sale, sale },
                { x => x.OnChanged, EventCallback.Factory.Create<SaleDto>(this, ReloadAsync) },
            }, new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>Busca la venta que se devuelve y abre sobre ella la devolución.</summary>
    private async Task ReturnAsync()
    {
        // The first dialog's Result is awaited only after ShowAsync returns the dialog reference.
        var found = await (await Dialogs.ShowAsync<FindSaleDialog>("Devolución: busque la venta",
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true })).Result;
        // The flow stops silently if the search was canceled or did not return a SaleDto.
        if (found is not { Canceled: false, Data: SaleDto sale }) return;
        // This title uses the internal sale number, even when the sale also has an electronic
        // number.
        var done = await (await Dialogs.ShowAsync<ReturnSaleDialog>("Devolución sobre " + sale.Number,
            new DialogParameters<ReturnSaleDialog> { { x => x.Sale, sale } },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true })).Result;
        // The list is reloaded only when the return dialog closes without being canceled.
        if (done is { Canceled: false }) await ReloadAsync();
    }

    /// <summary>
    /// The render tree is written by hand. Blazor's diffing relies on each call site keeping the
    /// same sequence number on every render, so these numbers must not change with the data.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Documentos de venta");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Documentos de venta");
        // There are three subtitles: one when EInvoicing is on, one for countries with fiscal
        // printers, and one otherwise.
        builder.AddComponentParameter(4, "Subtitle", EInvoicing ? "POS, documentos electrónicos y devoluciones."
            : CountryFormat.Current.FiscalPrinters ? "Ventas y devoluciones." : "Documentos POS y devoluciones.");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<ExportButton>(6);
            // The export button receives BuildExportAsync as its builder and is given null when
            // there is nothing to export.
            b2.AddComponentParameter(7, "Build", new Func<ExportFormat, Task<ExportRequest?>>(BuildExportAsync));
            b2.CloseComponent();
            // The return button appears only for sessions that hold the "sales.create" permission.
            if (Session.Has("sales.create"))
            {
                b2.OpenComponent<MudButton>(168);
                b2.AddComponentParameter(169, "Variant", Variant.Outlined);
                b2.AddComponentParameter(170, "Color", Color.Primary);
                b2.AddComponentParameter(171, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReturnAsync));
                b2.AddAttribute(172, "ChildContent", (RenderFragment)(b3 => b3.AddContent(173, "Devolución")));
                b2.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "nx-toolbar");

        // The date picker reloads as soon as the range changes, and MaxDate stops the user from
        // picking days after today.
        builder.OpenComponent<MudDateRangePicker>(10);
        builder.AddComponentParameter(11, "DateRange", _range);
        builder.AddComponentParameter(12, "Label", "Periodo");
        builder.AddComponentParameter(13, "Variant", Variant.Outlined);
        builder.AddComponentParameter(14, "Margin", Margin.Dense);
        builder.AddComponentParameter(15, "DateFormat", "dd/MM/yyyy");
        builder.AddComponentParameter(16, "Class", "nx-range");
        builder.AddComponentParameter(17, "DateRangeChanged", EventCallback.Factory.Create<DateRange>(this, RangeChanged));
        builder.AddComponentParameter(18, "MaxDate", (DateTime?)DateTime.Today);
        builder.CloseComponent();

        // This search field has no label, only a placeholder and the SearchIcon adornment.
        builder.OpenComponent<MudTextField<string>>(19);
        builder.AddComponentParameter(20, "Placeholder", "Número, cliente, documento o total");
        builder.AddComponentParameter(21, "Adornment", Adornment.Start);
        builder.AddComponentParameter(22, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(23, "Immediate", true);
        builder.AddComponentParameter(24, "DebounceInterval", 350d);
        // ReloadAsync ignores the string passed here and reads _search, which ValueChanged has
        // already updated.
        builder.AddComponentParameter(25, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, ReloadAsync));
        builder.AddComponentParameter(26, "Variant", Variant.Outlined);
        builder.AddComponentParameter(27, "Margin", Margin.Dense);
        builder.AddComponentParameter(28, "Clearable", true);
        builder.AddComponentParameter(29, "Class", "grow");
        builder.AddComponentParameter(30, "Value", _search);
        // This only stores the text. Reloading is left to the debounce callback so that each
        // keystroke does not start a query.
        builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => _search = v));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "nx-toolbar");

        builder.OpenComponent<MudSelect<string>>(34);
        builder.AddComponentParameter(35, "Value", _kind);
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, KindChanged));
        builder.AddComponentParameter(37, "Label", "Tipo de documento");
        builder.AddComponentParameter(38, "Variant", Variant.Outlined);
        builder.AddComponentParameter(39, "Margin", Margin.Dense);
        builder.AddAttribute(40, "ChildContent", (RenderFragment)(b2 =>
        {
            // Take(3) limits the list to All, Ventas and Devoluciones when the module is off.
            foreach (var (value, label) in Kinds.Take(EInvoicing ? Kinds.Length : 3))
            {
                b2.OpenComponent<MudSelectItem<string>>(41);
                b2.AddComponentParameter(42, "Value", value);
                b2.AddAttribute(43, "ChildContent", (RenderFragment)(b3 => b3.AddContent(44, label)));
                b2.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Without the module this selector is not rendered and _dian stays "all", so the query
        // sends Electronic as null.
        if (EInvoicing)
        {
            builder.OpenComponent<MudSelect<string>>(45);
            builder.AddComponentParameter(46, "Value", _dian);
            builder.AddComponentParameter(47, "ValueChanged", EventCallback.Factory.Create<string>(this, DianChanged));
            builder.AddComponentParameter(48, "Label", "Electrónico o POS");
            builder.AddComponentParameter(49, "Variant", Variant.Outlined);
            builder.AddComponentParameter(50, "Margin", Margin.Dense);
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<MudSelectItem<string>>(52);
                b2.AddComponentParameter(53, "Value", "all");
                b2.AddAttribute(54, "ChildContent", (RenderFragment)(b3 => b3.AddContent(55, "Todos")));
                b2.CloseComponent();
                b2.OpenComponent<MudSelectItem<string>>(56);
                b2.AddComponentParameter(57, "Value", "yes");
                b2.AddAttribute(58, "ChildContent", (RenderFragment)(b3 => b3.AddContent(59, "Electrónicos")));
                b2.CloseComponent();
                b2.OpenComponent<MudSelectItem<string>>(60);
                b2.AddComponentParameter(61, "Value", "no");
                b2.AddAttribute(62, "ChildContent", (RenderFragment)(b3 => b3.AddContent(63, "POS")));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // The scope component owns the branch, seller and register choice and reports it back
        // through ScopeChanged.
        builder.OpenComponent<SalesScopeFilter>(64);
        builder.AddComponentParameter(65, "Value", _scope);
        builder.AddComponentParameter(66, "ValueChanged", EventCallback.Factory.Create<SalesScope>(this, ScopeChanged));
        builder.AddComponentReferenceCapture(67, r => _scopeFilter = (SalesScopeFilter)r);
        builder.CloseComponent();

        // The cashier field follows the same store-then-debounced-reload pattern as the search
        // field.
        builder.OpenComponent<MudTextField<string>>(68);
        builder.AddComponentParameter(69, "Label", "Cajero");
        builder.AddComponentParameter(70, "Variant", Variant.Outlined);
        builder.AddComponentParameter(71, "Margin", Margin.Dense);
        builder.AddComponentParameter(72, "Clearable", true);
        builder.AddComponentParameter(73, "Immediate", true);
        builder.AddComponentParameter(74, "DebounceInterval", 350d);
        builder.AddComponentParameter(75, "OnDebounceIntervalElapsed", EventCallback.Factory.Create<string>(this, ReloadAsync));
        builder.AddComponentParameter(76, "Value", _cashier);
        builder.AddComponentParameter(77, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => _cashier = v));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(78);
        builder.AddComponentParameter(79, "Typo", Typo.body2);
        builder.AddComponentParameter(80, "Class", "nx-text-muted ml-auto");
        builder.AddAttribute(81, "ChildContent", (RenderFragment)(b2 =>
        {
            // The count is formatted with N0 using the current culture, for example 1,234 or
            // 1.234.
            b2.AddContent(82, _total.ToString("N0"));
            b2.AddContent(83, " documentos");
        }));
        builder.CloseComponent();

        builder.CloseElement();

        // LoadAsync serves every page. Sorting is turned off because the query carries no sort
        // order.
        builder.OpenComponent<MudDataGrid<SaleSummaryDto>>(84);
        builder.AddComponentParameter(85, "ServerData",
            new Func<GridState<SaleSummaryDto>, CancellationToken, Task<GridData<SaleSummaryDto>>>(LoadAsync));
        builder.AddComponentParameter(86, "Dense", true);
        builder.AddComponentParameter(87, "Hover", true);
        builder.AddComponentParameter(88, "Elevation", 0);
        builder.AddComponentParameter(89, "Class", "nx-grid");
        builder.AddComponentParameter(90, "SortMode", SortMode.None);
        // Clicking anywhere on a row opens that document's detail through OpenAsync.
        builder.AddComponentParameter(91, "RowClick",
            EventCallback.Factory.Create<DataGridRowClickEventArgs<SaleSummaryDto>>(this, e => OpenAsync(e.Item)));
        builder.AddComponentParameter(92, "RowStyle", "cursor:pointer");
        builder.AddAttribute(93, "Columns", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<TemplateColumn<SaleSummaryDto>>(94);
            b2.AddComponentParameter(95, "Title", "Número");
            b2.AddComponentParameter(96, "CellTemplate", (RenderFragment<CellContext<SaleSummaryDto>>)(context => b3 =>
            {
                b3.OpenElement(97, "strong");
                b3.AddContent(98, DocNumber(context.Item));
                b3.CloseElement();
                // When OriginalNumber is present, it is shown under the number as "Sobre" followed
                // by that number.
                if (context.Item.OriginalNumber is { } original)
                {
                    b3.OpenElement(99, "div");
                    b3.AddAttribute(100, "class", "nx-text-muted");
                    b3.AddAttribute(101, "style", "font-size:.75rem");
                    b3.AddContent(102, "Sobre ");
                    b3.AddContent(103, original);
                    b3.CloseElement();
                }
            }));
            b2.CloseComponent();

            b2.OpenComponent<TemplateColumn<SaleSummaryDto>>(104);
            b2.AddComponentParameter(105, "Title", "Tipo");
            b2.AddComponentParameter(106, "CellTemplate", (RenderFragment<CellContext<SaleSummaryDto>>)(context => b3 =>
            {
                b3.OpenComponent<MudChip<string>>(107);
                b3.AddComponentParameter(108, "Size", (Size?)Size.Small);
                b3.AddComponentParameter(109, "Variant", (Variant?)Variant.Text);
                b3.AddComponentParameter(110, "Color", (Color?)KindColor(context.Item));
                b3.AddComponentParameter(111, "Icon", KindIcon(context.Item));
                b3.AddAttribute(112, "ChildContent", (RenderFragment)(b4 => b4.AddContent(113, KindLabel(context.Item))));
                b3.CloseComponent();
            }));
            b2.CloseComponent();

            b2.OpenComponent<TemplateColumn<SaleSummaryDto>>(114);
            b2.AddComponentParameter(115, "Title", "Fecha");
            b2.AddComponentParameter(116, "CellTemplate", (RenderFragment<CellContext<SaleSummaryDto>>)(context => b3 =>
                b3.AddContent(117, BusinessTime.ToBusinessTime(context.Item.IssuedUtc).ToString("dd/MM/yyyy h:mm tt"))));
            b2.CloseComponent();

            b2.OpenComponent<TemplateColumn<SaleSummaryDto>>(118);
            b2.AddComponentParameter(119, "Title", "Cliente");
            b2.AddComponentParameter(120, "CellTemplate", (RenderFragment<CellContext<SaleSummaryDto>>)(context => b3 =>
            {
                b3.OpenElement(121, "div");
                b3.AddContent(122, context.Item.CustomerName);
                b3.CloseElement();
                var document = context.Item.CustomerDocument;
                // Empty documents and this one fixed value are left out, and other documents pass
                // through CountryFormat.DisplayDocument.
                if (!string.IsNullOrEmpty(document) && document != "222222222222")
                {
                    b3.OpenElement(123, "small");
                    b3.AddAttribute(124, "class", "nx-text-muted");
                    b3.AddContent(125, CountryFormat.DisplayDocument(document));
                    b3.CloseElement();
                }
            }));
            b2.CloseComponent();

            b2.OpenComponent<TemplateColumn<SaleSummaryDto>>(126);
            b2.AddComponentParameter(127, "Title", "Cajero · caja");
            b2.AddComponentParameter(128, "CellTemplate", (RenderFragment<CellContext<SaleSummaryDto>>)(context => b3 =>
            {
                b3.OpenElement(129, "div");
                b3.AddContent(130, context.Item.Cashier);
                b3.CloseElement();
                b3.OpenElement(131, "small");
                b3.AddAttribute(132, "class", "nx-text-muted");
                b3.AddContent(133, context.Item.Register);
                b3.CloseElement();
            }));
            b2.CloseComponent();

            b2.OpenComponent<TemplateColumn<SaleSummaryDto>>(134);
            b2.AddComponentParameter(135, "Title", "Estado");
            // Without EInvoicing the column is hidden rather than left out of the grid.
            b2.AddComponentParameter(136, "Hidden", !EInvoicing);
            b2.AddComponentParameter(137, "CellTemplate", (RenderFragment<CellContext<SaleSummaryDto>>)(context => b3 =>
            {
                // A document with no electronic status shows a muted "POS" instead of a chip.
                if (context.Item.ElectronicStatus is { } st)
                {
                    b3.OpenComponent<MudChip<string>>(138);
                    b3.AddComponentParameter(139, "Size", (Size?)Size.Small);
                    b3.AddComponentParameter(140, "Variant", (Variant?)Variant.Outlined);
                    b3.AddComponentParameter(141, "Color", (Color?)StatusColor(st));
                    b3.AddAttribute(142, "ChildContent", (RenderFragment)(b4 => b4.AddContent(143, StatusText(context.Item, st))));
                    b3.CloseComponent();
                    return;
                }
                b3.AddMarkupContent(144, "<span class=\"nx-text-muted\">POS</span>");
            }));
            b2.CloseComponent();

            b2.OpenComponent<TemplateColumn<SaleSummaryDto>>(145);
            b2.AddComponentParameter(146, "Title", "Total");
            b2.AddComponentParameter(147, "HeaderStyle", "text-align:right");
            b2.AddComponentParameter(148, "CellStyle", "text-align:right");
            b2.AddComponentParameter(149, "CellTemplate", (RenderFragment<CellContext<SaleSummaryDto>>)(context => b3 =>
            {
                b3.OpenElement(150, "strong");
                // Returns get the nx-neg class, and their amount is already negative because it
                // comes from Signed.
                b3.AddAttribute(151, "class", "nx-money " + (context.Item.Type == SaleType.Return ? "nx-neg" : ""));
                b3.AddContent(152, PosState.Money(Signed(context.Item)));
                b3.CloseElement();
            }));
            b2.CloseComponent();
        }));
        builder.AddAttribute(153, "LoadingContent", (RenderFragment)(b2 =>
        {
            // Six skeleton bars fill the grid while a page is loading.
            for (var i = 0; i < 6; i++)
            {
                b2.OpenComponent<MudSkeleton>(154);
                b2.AddComponentParameter(155, "Height", "40px");
                b2.AddComponentParameter(156, "Class", "mx-4");
                b2.CloseComponent();
            }
        }));
        builder.AddAttribute(157, "NoRecordsContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<MudText>(158);
            b2.AddComponentParameter(159, "Class", "pa-6");
            b2.AddAttribute(160, "ChildContent", (RenderFragment)(b3 => b3.AddContent(161, "No hay documentos con estos filtros.")));
            b2.CloseComponent();
        }));
        builder.AddAttribute(162, "PagerContent", (RenderFragment)(b2 =>
        {
            b2.OpenComponent<MudDataGridPager<SaleSummaryDto>>(163);
            // These page sizes are what LoadAsync receives as PageSize and sends on as take.
            b2.AddComponentParameter(164, "PageSizeOptions", new[] { 25, 50, 100 });
            b2.AddComponentParameter(165, "RowsPerPageString", "Filas por página");
            b2.AddComponentParameter(166, "InfoFormat", "{first_item}-{last_item} de {all_items}");
            b2.CloseComponent();
        }));
        // Capturing the grid reference is what lets ReloadAsync trigger a new server load after
        // filters change.
        builder.AddComponentReferenceCapture(167, r => _grid = (MudDataGrid<SaleSummaryDto>)r);
        builder.CloseComponent();
    }
}
