/*
 * Reads the tax report for a range that starts on the first of the current month. _electronic is
 * passed through unchanged as a nullable filter.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>El reporte de impuestos del periodo (<c>reports/taxes</c>), para la declaración.</summary>
[RequirePermission("reports.view")]
[Route("/reportes/impuestos")]
public partial class TaxReportPage
{
    [Inject] private IReportsClient Reports { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;

    /// <summary>
    /// 1 - Day moves back to day one, e.g. on the 17th it adds -16.
    /// </summary>
    private DateRange _range = new(DateTime.Today.AddDays(1 - DateTime.Today.Day), DateTime.Today);
    private bool? _electronic;
    private TaxReportDto? _report;
    private bool _busy;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // With an incomplete range nothing is requested, and the previous report stays.
        if (_range.Start is not { } from || _range.End is not { } to) return;
        _busy = true;
        _error = null;
        try { _report = await Reports.GetTaxReportAsync(DateOnly.FromDateTime(from), DateOnly.FromDateTime(to), _electronic); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
