using System.Globalization;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Un reporte del catálogo (<see cref="ReportCatalog"/>): sus filtros, los que
/// el reporte declara, y la tabla que arma el servidor con sus indicadores y
/// totales, que se exporta tal cual. Sin reporte, el catálogo por secciones.
/// </summary>
[RequirePermission("reports.view")]
[Route("/reportes/{Key?}")]
public partial class ReportsPage
{
    [Parameter] public string? Key { get; set; }

    [Inject] private IBusinessReportsClient Reports { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ICustomerClient Customers { get; set; } = default!;
    [Inject] private IReportDesignerClient Designer { get; set; } = default!;

    private ReportDefinition? _def;
    private ReportFilterOptionsDto? _options;
    private ReportTableDto? _table;
    private DateRange _range = new(DateTime.Today.AddDays(1 - DateTime.Today.Day), DateTime.Today);
    private DateTime? _cutoff = DateTime.Today;
    private int? _days;
    private string? _grouping;
    private Guid? _branch, _warehouse, _category, _brand, _supplier, _user, _register, _seller;
    private string? _account;
    private CustomerDto? _customer;
    private bool? _electronic;
    private bool _busy;
    private string? _error;

    private bool Has(ReportFilters f) => _def is not null && _def.Filters.HasFlag(f);

    private static string Align(ExportColumn c) => c.Kind == ExportColumnKind.Text ? "" : "text-align:right";

    /// <summary>La celda cruda del export (o el valor de un indicador), mostrada según su tipo como en el PDF: plata y cifras como en <see cref="CompareKpiCards"/>.</summary>
    private static string Show(ExportColumnKind kind, string? cell) => kind switch
    {
        ExportColumnKind.Money or ExportColumnKind.Number when decimal.TryParse(cell, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) => CompareKpiCards.Value(kind, v),
        ExportColumnKind.Date when DateTime.TryParse(cell, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) => d.ToString("dd/MM/yyyy h:mm tt", CountryFormat.Culture),
        _ => cell ?? "",
    };

    private async Task<IEnumerable<CustomerDto>> SearchCustomersAsync(string? text, CancellationToken ct) =>
        (await Customers.GetCustomersAsync(string.IsNullOrWhiteSpace(text) ? null : text, 0, 15, ct)).Items;

    /// <summary>Otro reporte de la misma página empieza sin tabla y con sus propias opciones.</summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_def?.Key == Key) return;
        _def = ReportCatalog.Find(Key ?? "");
        _table = null;
        _days = _def?.DayOptions?.FirstOrDefault();
        _grouping = _def?.Groupings?.FirstOrDefault()?.Value;
        if (_def is null || _options is not null) return;
        try { _options = await Reports.GetReportFiltersAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task RunAsync()
    {
        if (_def is null) return;
        _busy = true;
        _error = null;
        try
        {
            _table = await Reports.RunReportAsync(_def.Key, Query());
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    private ReportQuery Query() => new(
        From: Has(ReportFilters.Period) && _range.Start is { } f ? DateOnly.FromDateTime(f) : null,
        To: Has(ReportFilters.Period) && _range.End is { } t ? DateOnly.FromDateTime(t) : null,
        Cutoff: Has(ReportFilters.Cutoff) && _cutoff is { } c ? DateOnly.FromDateTime(c) : null,
        BranchId: _branch, WarehouseId: _warehouse, CategoryId: _category, BrandId: _brand,
        SupplierId: _supplier, UserId: _user, Days: _days, Grouping: _grouping,
        RegisterId: _register, SellerId: _seller, Account: _account, CustomerId: _customer?.Id, Electronic: _electronic);

    /// <summary>
    /// El PDF con el diseño que el gerente le asignó al reporte, con los filtros en pantalla; sin
    /// diseño (o uno que no calza con los filtros) el servidor no devuelve nada y sale la tabla.
    /// </summary>
    private Task<byte[]> DesignedPdfAsync()
    {
        var q = Query();
        return Designer.RenderAssignedReportAsync(new RenderAssignedReportRequest(_def!.Key, q.From, q.To, ReportQueryFilters.ToFilters(q)));
    }

    private Task<ExportRequest?> BuildExportAsync(ExportFormat format) => Task.FromResult<ExportRequest?>(_table is { } t
        ? new ExportRequest(format, t.Title, t.Columns, t.Rows, Has(ReportFilters.Period) ? [Export.Period(_range.Start, _range.End)] : null, t.Totals)
        : null);
}
