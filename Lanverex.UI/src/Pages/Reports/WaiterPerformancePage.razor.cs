/*
 * Reads waiter performance for a range that starts on the first of the current month. It skips the
 * request while either end of the range is empty and clears _busy whether the call succeeds or
 * fails.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>El rendimiento de cada mesero en el periodo (<c>restaurant/waiters/performance</c>).</summary>
[RequirePermission("reports.view")]
[Route("/reportes/meseros")]
public partial class WaiterPerformancePage
{
    [Inject] private IWaitersClient Waiters { get; set; } = default!;

    private DateRange _range = new(DateTime.Today.AddDays(1 - DateTime.Today.Day), DateTime.Today);
    private WaiterPerformanceDto? _report;
    private bool _busy;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // An incomplete range keeps the last report on screen.
        if (_range.Start is not { } from || _range.End is not { } to) return;
        _busy = true;
        _error = null;
        try { _report = await Waiters.GetWaiterPerformanceAsync(DateOnly.FromDateTime(from), DateOnly.FromDateTime(to)); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
