/*
 * Renders a journal report page. It loads journal entries from the ledger client for a date range
 * and optional document, account and third-party filters, then lists each entry as a header row
 * followed by its debit and credit lines, with totals above the table. The filter inputs only
 * update private fields; the query runs on first initialization, when the search button is
 * clicked, and after the year-close dialog finishes. The _loading flag is shared by LoadAsync and
 * the render methods: it swaps the results area for a progress bar and disables the search button
 * while a request is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Libro contable: cada comprobante con sus líneas de débito y crédito — la
/// prueba directa de que el sistema lleva la contabilidad doble.</summary>
[Route("/reportes/libro-contable")]
[RequirePermission("reports.view")]
public class JournalPage : ComponentBase
{
    /// <summary>
    /// Inline SVG markup passed as the StartIcon parameter of the header and search buttons. It is
    /// rendered as icon content rather than shown as text.
    /// </summary>
    private const string AccountsIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M17,11h3c1.11,0,2-0.9,2-2V5c0-1.11-0.9-2-2-2h-3c-1.11,0-2,0.9-2,2v1H9.01V5c0-1.11-0.9-2-2-2H4C2.9,3,2,3.9,2,5v4 c0,1.11,0.9,2,2,2h3c1.11,0,2-0.9,2-2V8H11v7.01c0,1.65,1.34,2.99,2.99,2.99H15v1c0,1.11,0.9,2,2,2h3c1.11,0,2-0.9,2-2v-4 c0-1.11-0.9-2-2-2h-3c-1.11,0-2,0.9-2,2v1h-1.01C13.45,16,13,15.55,13,15.01V8h2v1C15,10.1,15.9,11,17,11z\"/>";
    private const string YearCloseIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 10.53c-.29-.29-.77-.29-1.06 0l-4.35 4.35L9 13.29c-.29-.29-.77-.29-1.06 0-.29.29-.29.77 0 1.06l1.94 1.94c.39.39 1.02.39 1.41 0l4.7-4.7c.3-.29.3-.77.01-1.06zM19 3h-1V2c0-.55-.45-1-1-1s-1 .45-1 1v1H8V2c0-.55-.45-1-1-1s-1 .45-1 1v1H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-1 16H6c-.55 0-1-.45-1-1V8h14v10c0 .55-.45 1-1 1z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.790 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    /// <summary>
    /// The default period runs from the first day of the current month through today. For example,
    /// on the 17th of a month it covers days 1 to 17. The date picker can clear either end, which
    /// is why the export and load methods check Start and End separately.
    /// </summary>
    private DateRange _range = new(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
    private string? _voucher;
    private string? _account;
    private string? _thirdParty;
    /// <summary>
    /// Starts empty, and LoadAsync only replaces it on success. After a failed request the previous
    /// results stay on screen.
    /// </summary>
    private IReadOnlyList<JournalEntryDto> _entries = [];
    /// <summary>
    /// Starts true so the first render shows the progress bar instead of the empty-results message
    /// before OnInitializedAsync has finished loading.
    /// </summary>
    private bool _loading = true;

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ILedgerClient Ledger { get; set; } = default!;
    [Inject] private IAccountingClient Accounting { get; set; } = default!;
    [Inject] private BrowserFiles Files { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Opens the year-close dialog and waits for it to close, however it was dismissed. Then it
    /// reloads the journal, because the dialog may have posted new entries that the current list
    /// does not show.
    /// </summary>
    private async Task YearCloseAsync()
    {
        await (await Dialogs.ShowAsync<YearCloseDialog>("Cierre anual", new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true })).Result;
        await LoadAsync();
    }

    /// <summary>
    /// El resumen de la exportación contable del periodo (reports.view) y, con «accounting.export»,
    /// el Excel para el contador; si el periodo es de meses terminados, el servidor cierra la
    /// contabilidad hasta su último día.
    /// </summary>
    private async Task ExportAsync()
    {
        // The export needs both ends of the period. If either date is cleared, the method returns
        // without contacting the server or showing anything.
        if (_range.Start is not { } start || _range.End is not { } end) return;
        var (from, to) = (DateOnly.FromDateTime(start), DateOnly.FromDateTime(end));
        try
        {
            // The preview is always fetched first. Its counts and debit and credit totals fill the
            // confirmation text, and its ClosesPeriod flag adds the warning that downloading
            // closes the books up to the end date.
            var s = await Accounting.PreviewAccountingExportAsync(from, to);
            // Without accounting.export, the dialog becomes an information box with a single close
            // button and no cancel button. The condition below then returns even when that button
            // is pressed, so the download only happens when the user has the permission and
            // confirms.
            var can = Session.Has("accounting.export");
            if (await Dialogs.ConfirmAsync("Exportación contable",
                    $"Del {from:dd/MM/yyyy} al {to:dd/MM/yyyy}: {s.Sales} ventas, {s.Purchases} compras, {s.CashSessions} turnos de caja y {s.JournalLines} líneas de asiento; débitos {PosState.Money(s.Debits)}, créditos {PosState.Money(s.Credits)}."
                    + (s.ClosesPeriod ? $" Al descargarlo, la contabilidad queda cerrada hasta el {to:dd/MM/yyyy}." : ""),
                    can ? "Descargar Excel" : "Cerrar", cancelText: can ? "Cancelar" : null, tone: ConfirmTone.Info) != true || !can) return;
            // The workbook bytes come from a second server call made only after confirmation. The
            // file name embeds both dates in yyyyMMdd form, for example
            // contabilidad-20240101-20240131.xlsx for one January.
            await Files.DownloadAsync(await Accounting.ExportAccountingAsync(from, to), $"contabilidad-{from:yyyyMMdd}-{to:yyyyMMdd}.xlsx",
                "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    /// <summary>
    /// The single query path used by initialization, the search button and the year-close reload.
    /// It sends whatever the filter fields hold at the time of the call.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // An open-ended period is passed as null for the missing bound rather than blocking
            // the query. The three text filters are passed as typed, including null after the
            // clearable field is emptied.
            _entries = await Ledger.GetJournalEntriesAsync(
                _range.Start is { } start ? DateOnly.FromDateTime(start) : null,
                _range.End is { } end ? DateOnly.FromDateTime(end) : null,
                _voucher, _account, thirdParty: _thirdParty);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder. Sequence numbers are fixed per call site so
    /// the renderer can match elements between renders. The header actions and table body are
    /// separate fragments, each with its own sequence numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Libro contable");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Libro contable");
        builder.AddComponentParameter(5, "Subtitle", "El comprobante de cada documento, con sus cuentas y su tercero.");
        builder.AddComponentParameter(6, "Permission", "reports.view");
        // The header's child content is the BuildHeaderActions fragment, which supplies the three
        // action buttons.
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildHeaderActions);
        builder.CloseComponent();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "nx-toolbar");

        builder.OpenComponent<MudDateRangePicker>(24);
        builder.AddComponentParameter(25, "Label", "Periodo");
        builder.AddComponentParameter(26, "Variant", Variant.Outlined);
        builder.AddComponentParameter(27, "Margin", Margin.Dense);
        builder.AddComponentParameter(28, "DateFormat", "dd/MM/yyyy");
        builder.AddComponentParameter(29, "Class", "nx-range");
        builder.AddComponentParameter(30, "DateRange", _range);
        // Picking a period only stores it. Nothing reloads until the search button is clicked.
        builder.AddComponentParameter(31, "DateRangeChanged", EventCallback.Factory.Create<DateRange>(this, value => _range = value));
        builder.CloseComponent();

        // Each filter field starts on a different outer sequence number because AddFilterField
        // wraps its markup in a region. The helper's inner numbers 0 to 8 can then repeat for
        // every field without clashing.
        AddFilterField(builder, 33, "Documento", "max-width:180px", _voucher, value => _voucher = value);
        // Only the account filter asks the browser for a numeric keypad. The value is still kept
        // and sent as a string.
        AddFilterField(builder, 42, "Cuenta", "max-width:150px", _account, value => _account = value, InputMode.numeric);
        AddFilterField(builder, 52, "Tercero (NIT, cédula o nombre)", "max-width:260px", _thirdParty, value => _thirdParty = value);

        builder.OpenComponent<MudButton>(61);
        builder.AddComponentParameter(62, "Variant", Variant.Filled);
        builder.AddComponentParameter(63, "Color", Color.Primary);
        builder.AddComponentParameter(64, "StartIcon", SearchIcon);
        builder.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        // Prevents a second query from starting while one is running. The button is enabled again
        // when LoadAsync clears _loading.
        builder.AddComponentParameter(66, "Disabled", _loading);
        builder.AddComponentParameter(67, "ChildContent", (RenderFragment)(content => content.AddContent(68, "Consultar")));
        builder.CloseComponent();

        builder.CloseElement();

        // Three mutually exclusive states: loading, loaded with no entries, and loaded with
        // entries. An empty list only shows its message after loading has finished.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(69);
            builder.AddComponentParameter(70, "Indeterminate", true);
            builder.AddComponentParameter(71, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else if (_entries.Count == 0)
        {
            builder.OpenComponent<MudText>(72);
            builder.AddComponentParameter(73, "Class", "pa-6");
            builder.AddComponentParameter(74, "ChildContent", (RenderFragment)(content => content.AddContent(75, "No hay comprobantes con estos filtros.")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "d-flex flex-wrap gap-6 justify-end mb-2");

            builder.OpenElement(78, "span");
            builder.AddMarkupContent(79, "Débitos ");
            builder.OpenElement(80, "strong");
            // Grand totals sum every line of every loaded entry. For example, two entries that
            // each have a 100 debit line and a 100 credit line show 200 debits and 200 credits.
            builder.AddContent(81, PosState.Money(_entries.Sum(e => e.Lines.Sum(l => l.Debit))));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(83, "span");
            builder.AddMarkupContent(84, "Créditos ");
            builder.OpenElement(85, "strong");
            builder.AddContent(86, PosState.Money(_entries.Sum(e => e.Lines.Sum(l => l.Credit))));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenComponent<MudSimpleTable>(88);
            builder.AddComponentParameter(89, "Dense", true);
            builder.AddComponentParameter(90, "Elevation", 0);
            builder.AddComponentParameter(91, "Class", "nx-grid");
            builder.AddComponentParameter(92, "ChildContent", (RenderFragment)BuildJournalTable);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Renders the three header buttons: a link to the reportes/plan-de-cuentas route, the
    /// year-close dialog, and the accounting export. Because it is its own fragment, its sequence
    /// numbers (8 to 20 and 130 to 135) are separate from the main tree.
    /// </summary>
    private void BuildHeaderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "Variant", Variant.Outlined);
        builder.AddComponentParameter(10, "StartIcon", AccountsIcon);
        builder.AddComponentParameter(11, "Href", "reportes/plan-de-cuentas");
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content => content.AddContent(13, "Plan de cuentas")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(15);
        builder.AddComponentParameter(16, "Variant", Variant.Outlined);
        builder.AddComponentParameter(17, "StartIcon", YearCloseIcon);
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, YearCloseAsync));
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(content => content.AddContent(20, "Cierre anual")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(130);
        builder.AddComponentParameter(131, "Variant", Variant.Outlined);
        builder.AddComponentParameter(132, "StartIcon", Icons.Material.Rounded.FileDownload);
        builder.AddComponentParameter(133, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        builder.AddComponentParameter(134, "ChildContent", (RenderFragment)(content => content.AddContent(135, "Exportar al contador")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one clearable outlined text field bound through setValue. The InputMode parameter is
    /// only added when a mode is given, so MudBlazor's default applies to the other fields.
    /// </summary>
    private void AddFilterField(RenderTreeBuilder builder, int sequence, string label, string style, string? value, Action<string> setValue, InputMode? inputMode = null)
    {
        // The region gives the inner sequence numbers their own scope, keyed by the caller's
        // sequence. This is what allows the same helper to be called three times in one parent.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Label", label);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Margin", Margin.Dense);
        builder.AddComponentParameter(4, "Clearable", true);
        builder.AddComponentParameter(5, "Style", style);
        if (inputMode is { } mode)
            builder.AddComponentParameter(6, "InputMode", mode);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits a six-column table. Each entry gets a full-width header row showing the voucher, date,
    /// source and description, followed by one row per line. The header row's colspan must stay
    /// equal to the number of columns in thead.
    /// </summary>
    private void BuildJournalTable(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(93, "<thead><tr><th>Cuenta</th><th>Nombre</th><th>Tercero</th><th>Detalle</th><th style=\"text-align:right\">Débito</th><th style=\"text-align:right\">Crédito</th></tr></thead>");
        builder.OpenElement(94, "tbody");
        // Sequence numbers repeat on each pass through the loop. The renderer tells entry and line
        // rows apart by their position in order, not by key.
        foreach (var entry in _entries)
        {
            builder.OpenElement(95, "tr");
            builder.AddAttribute(96, "class", "nx-row-head");
            builder.OpenElement(97, "td");
            builder.AddAttribute(98, "colspan", "6");
            builder.OpenElement(99, "strong");
            builder.AddContent(100, entry.Voucher);
            builder.CloseElement();
            builder.AddMarkupContent(101, " · ");
            builder.AddContent(102, entry.Date.ToString("dd/MM/yyyy"));
            builder.AddMarkupContent(103, " · ");
            builder.AddContent(104, entry.Source);
            builder.AddMarkupContent(105, " · ");
            builder.OpenElement(106, "span");
            builder.AddAttribute(107, "class", "nx-text-muted");
            builder.AddContent(108, entry.Description);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            foreach (var line in entry.Lines)
            {
                builder.OpenElement(109, "tr");

                builder.OpenElement(110, "td");
                builder.AddContent(111, line.Account);
                builder.CloseElement();

                builder.OpenElement(113, "td");
                builder.AddContent(114, line.AccountName);
                builder.CloseElement();

                builder.OpenElement(116, "td");
                builder.AddContent(117, line.ThirdPartyName);
                // The third-party id is appended after a separator only when it is not null. When
                // it is null, the cell shows just the name.
                builder.AddContent(118, line.ThirdPartyId is { } id ? " · " + id : "");
                builder.CloseElement();

                builder.OpenElement(120, "td");
                builder.AddContent(121, line.Detail);
                builder.CloseElement();

                builder.OpenElement(123, "td");
                builder.AddAttribute(124, "style", "text-align:right");
                // Zero amounts are left blank, so each line shows only the side it posts to. A
                // line with a 500 debit and a 0 credit fills only the Débito column.
                builder.AddContent(125, line.Debit == 0 ? "" : PosState.Money(line.Debit));
                builder.CloseElement();

                builder.OpenElement(127, "td");
                builder.AddAttribute(128, "style", "text-align:right");
                builder.AddContent(129, line.Credit == 0 ? "" : PosState.Money(line.Credit));
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }
}
