/*
 * Reads the tip settlement for a range that starts on the first of the current month. For users
 * holding reports.view, it also reads the courtesy report for the same dates. Paying opens
 * TipPayDialog with the loaded settlement and replaces the shown report with the one it returns,
 * without rereading.
 */
using Lanverex.Contracts;
using Lanverex.UI.Pages.Restaurant;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// La liquidación de propinas del periodo (<c>restaurant/waiters/tips</c>); lo pendiente se paga
/// desde una caja con <see cref="TipPayDialog"/>.
/// </summary>
[RequirePermission("reports.view", "waiters.manage")]
[Route("/reportes/propinas")]
public partial class TipsPage
{
    [Inject] private IWaitersClient Waiters { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IRestaurantClient Restaurant { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;

    private DateRange _range = new(DateTime.Today.AddDays(1 - DateTime.Today.Day), DateTime.Today);
    private TipSettlementDto? _report;
    private IReadOnlyList<CourtesyRowDto>? _courtesies;
    private bool _busy;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // An incomplete range requests nothing and keeps the last results.
        if (_range.Start is not { } from || _range.End is not { } to) return;
        _busy = true;
        _error = null;
        try
        {
            // The settlement comes first; if it fails, the courtesy report is not read either.
            _report = await Waiters.GetTipSettlementAsync(DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
            // Las cortesías del periodo («reporte de cortesías») las ve quien ve los reportes.
            if (Session.Has("reports.view")) _courtesies = await Restaurant.GetCourtesyReportAsync(DateOnly.FromDateTime(from), DateOnly.FromDateTime(to));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Assumes a settlement is already loaded, since it is passed with the null-forgiving operator.
    /// </summary>
    private async Task PayAsync()
    {
        var dialog = await Dialogs.ShowAsync<TipPayDialog>("Pagar propinas",
            new DialogParameters<TipPayDialog> { { x => x.Settlement, _report! } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // If the dialog is cancelled or returns no settlement, the page keeps its report and shows
        // no message.
        if (await dialog.Result is not { Canceled: false, Data: TipSettlementDto saved }) return;
        _report = saved;
        Snackbar.Add("Propinas pagadas.", Severity.Success);
    }
}
