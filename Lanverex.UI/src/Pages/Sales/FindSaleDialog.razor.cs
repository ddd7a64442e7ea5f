/*
 * Lets the user find a normal sale to return against and hands back the full sale. The first
 * render loads sales from the last 90 days. The date picker and the debounced search box only
 * update _range and _search, and each elapsed debounce reruns SearchAsync with both. Matching
 * sales that still have an amount to return appear as clickable rows, and a click fetches the full
 * sale and closes the dialog with it. API failures in either call go to _error, which ErrorNotice
 * shows, and the dialog stays open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using PosState = Lanverex.UI.Pos.PosState;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Buscador de ventas para hacer una devolución: por número, cliente, documento o
/// total, en un periodo. Al elegir una, devuelve la venta completa.
/// </summary>
public class FindSaleDialog : ComponentBase
{
    private const string SearchIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.79 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.94-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private IPosClient Pos { get; set; } = null!;

    /// <summary>
    /// The default period is the 90 days up to today, and SearchAsync uses the same bounds when the
    /// picker clears either end.
    /// </summary>
    private DateRange _range = new(DateTime.Today.AddDays(-90), DateTime.Today);
    private string? _search;
    private List<SaleSummaryDto> _rows = new();
    private bool _loading;
    private string? _error;

    /// <summary>
    /// Runs a first search so the table is filled before the user types anything.
    /// </summary>
    protected override Task OnInitializedAsync() => SearchAsync();

    /// <summary>
    /// Clears the previous error and shows the progress bar during the request. The finally block
    /// resets _loading, so the bar also hides when the call fails.
    /// </summary>
    private async Task SearchAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            // Blank search text is sent as null, and any other text is trimmed. The results keep a
            // sale only if Returned is below Total or Total is zero. For example, Total 100 with
            // Returned 40 is kept, and Returned 100 is dropped. The filter runs on page.Items
            // after the request, so dropped sales are not replaced by others.
            var page = await Pos.GetSalesAsync(new SalesQuery(
                DateOnly.FromDateTime(_range.Start ?? DateTime.Today.AddDays(-90)),
                DateOnly.FromDateTime(_range.End ?? DateTime.Today),
                string.IsNullOrWhiteSpace(_search) ? null : _search.Trim(),
                0, 50,
                // Una devolución nace de la regla de negocio: solo venta normal.
                Type: SaleType.Sale));
            // Solo ventas con algo por devolver.
            _rows = page.Items.Where(s => s.Returned < s.Total || s.Total == 0).ToList();
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Fetches the full sale for the clicked row. On an ApiException the dialog stays open and the
    /// row callback re-renders it with the message.
    /// </summary>
    private async Task PickAsync(SaleSummaryDto summary)
    {
        try
        {
            var sale = await Pos.GetSaleAsync(summary.Id);
            MudDialog.Close(DialogResult.Ok(sale));
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        // The content uses sequence numbers 2 to 65, so the actions start at 66.
        builder.AddAttribute(66, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nx-toolbar nx-filterbar");

        builder.OpenComponent<MudDateRangePicker>(4);
        builder.AddComponentParameter(5, "Label", "Periodo");
        builder.AddComponentParameter(6, "Variant", Variant.Outlined);
        builder.AddComponentParameter(7, "Margin", Margin.Dense);
        builder.AddComponentParameter(8, "DateFormat", "dd/MM/yyyy");
        builder.AddComponentParameter(9, "Class", "nx-range");
        // MaxDate stops the period from ending after today.
        builder.AddComponentParameter(10, "MaxDate", (DateTime?)DateTime.Today);
        builder.AddComponentParameter(11, "DateRange", _range);
        // This only stores the range. The new period takes effect on the next search started from
        // the text box.
        builder.AddComponentParameter(12, "DateRangeChanged",
            EventCallback.Factory.Create<DateRange>(this, value => _range = value));
        builder.CloseComponent();
        builder.AddMarkupContent(13, "\n            ");

        builder.OpenComponent<MudTextField<string>>(14);
        builder.AddComponentParameter(15, "Placeholder", "Número, cliente, documento o total");
        builder.AddComponentParameter(16, "Adornment", Adornment.Start);
        builder.AddComponentParameter(17, "AdornmentIcon", SearchIcon);
        builder.AddComponentParameter(18, "Immediate", true);
        builder.AddComponentParameter(19, "DebounceInterval", 350d);
        // With Immediate on, ValueChanged keeps _search current on every keystroke. After 350 ms
        // without typing, SearchAsync reruns, ignoring the string argument and reading _search
        // instead.
        builder.AddComponentParameter(20, "OnDebounceIntervalElapsed",
            EventCallback.Factory.Create<string>(this, SearchAsync));
        builder.AddComponentParameter(21, "Variant", Variant.Outlined);
        builder.AddComponentParameter(22, "Margin", Margin.Dense);
        builder.AddComponentParameter(23, "Clearable", true);
        builder.AddComponentParameter(24, "Class", "grow");
        builder.AddComponentParameter(25, "AutoFocus", true);
        builder.AddComponentParameter(26, "Value", _search);
        builder.AddComponentParameter(27, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _search = value));
        builder.CloseComponent();
        builder.CloseElement();

        // The bar shows only while a request runs, and the previous rows stay rendered beneath it.
        if (_loading)
        {
            builder.OpenComponent<MudProgressLinear>(28);
            builder.AddComponentParameter(29, "Indeterminate", true);
            builder.AddComponentParameter(30, "Color", Color.Primary);
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSimpleTable>(31);
        builder.AddComponentParameter(32, "Dense", true);
        builder.AddComponentParameter(33, "Hover", true);
        builder.AddComponentParameter(34, "Elevation", 0);
        builder.AddComponentParameter(35, "Class", "nx-find-sale");
        builder.AddAttribute(36, "ChildContent", (RenderFragment)RenderTable);
        builder.CloseComponent();
        builder.AddMarkupContent(63, "\n        ");

        builder.OpenComponent<ErrorNotice>(64);
        builder.AddComponentParameter(65, "Message", _error);
        builder.CloseComponent();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(37, "<thead><tr><th>Número</th><th>Fecha</th><th>Cliente</th><th>Caja</th><th style=\"text-align:right\">Total</th><th></th></tr></thead>\n            ");
        builder.OpenElement(38, "tbody");
        // Sequence numbers 39 to 61 repeat for each row, as expected inside a loop. The foreach
        // variable is fresh on each iteration, so each row's click picks its own sale.
        foreach (var sale in _rows)
        {
            builder.OpenElement(39, "tr");
            builder.AddAttribute(40, "style", "cursor:pointer");
            builder.AddAttribute(41, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => PickAsync(sale)));

            builder.OpenElement(42, "td");
            builder.OpenElement(43, "strong");
            // Shows ElectronicNumber when it is present, and otherwise Number.
            builder.AddContent(44, sale.ElectronicNumber ?? sale.Number);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                        ");

            builder.OpenElement(46, "td");
            builder.AddContent(47, BusinessTime.ToBusinessTime(sale.IssuedUtc).ToString("dd/MM/yyyy h:mm tt"));
            builder.CloseElement();
            builder.AddMarkupContent(48, "\n                        ");

            builder.OpenElement(49, "td");
            builder.AddContent(50, sale.CustomerName);
            builder.CloseElement();
            builder.AddMarkupContent(51, "\n                        ");

            builder.OpenElement(52, "td");
            builder.AddContent(53, sale.Register);
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n                        ");

            builder.OpenElement(55, "td");
            builder.AddAttribute(56, "class", "nx-money");
            builder.AddAttribute(57, "style", "text-align:right");
            builder.AddContent(58, PosState.Money(sale.Total));
            builder.CloseElement();
            builder.AddMarkupContent(59, "\n                        ");

            builder.OpenElement(60, "td");
            // Fully returned sales with a positive total were filtered out, so a positive Returned
            // here marks a partial return.
            builder.AddContent(61, sale.Returned > 0 ? "Devolución parcial" : "");
            builder.CloseElement();
            builder.CloseElement();
        }
        // The empty message waits until loading ends, so it does not flash during a search. The
        // colspan of 6 matches the six header columns.
        if (!_loading && _rows.Count == 0)
        {
            builder.AddMarkupContent(62, "<tr><td colspan=\"6\" class=\"nx-text-muted pa-4\">No hay ventas por devolver con ese filtro. Amplíe las fechas o busque por otro dato.</td></tr>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Cancel is the only action, because a sale is chosen by clicking its row.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(67);
        builder.AddComponentParameter(68, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(text => text.AddContent(70, "Cancelar")));
        builder.CloseComponent();
    }
}
