/*
 * Shows fraud alerts and a filtered log of sensitive events for one date range, which defaults to
 * the last seven days. Filter options are read once. Every change of range or filter rereads both
 * the alerts, pending or not, and up to 200 log rows, with _total holding the server's full count.
 * Review and rules dialogs reload when they end confirmed; the detail dialog does not.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Antifraude: las alertas del periodo (se revisan en <see cref="ReviewFraudDialog"/>), el
/// registro de eventos sensibles (detalle en <see cref="AntifraudDetailDialog"/>) y las reglas
/// (<see cref="FraudRulesDialog"/>).
/// </summary>
[RequirePermission("antifraud.view")]
[Route("/reportes/antifraude")]
public partial class AntifraudPage
{
    [Inject] private IAntifraudClient Antifraud { get; set; } = default!;
    [Inject] private IFraudClient Fraud { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private DateRange _range = new(DateTime.Today.AddDays(-7), DateTime.Today);
    private IReadOnlyList<FraudAlertDto> _alerts = [];
    private IReadOnlyList<AntifraudRowDto> _rows = [];
    private int _total;
    private AntifraudOptionsDto? _options;
    private Guid? _branch, _register, _user;
    private HashSet<string> _actions = [];
    private string? _error;

    /// <summary>
    /// A missing start or end of the range falls back to today.
    /// </summary>
    private DateOnly From => DateOnly.FromDateTime(_range.Start ?? DateTime.Today);
    private DateOnly To => DateOnly.FromDateTime(_range.End ?? DateTime.Today);

    protected override async Task OnInitializedAsync()
    {
        try { _options = await Antifraud.GetAntifraudOptionsAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        // Runs even if the options failed. LoadAsync clears _error first, so an options error is
        // replaced by the load's outcome.
        await LoadAsync();
    }

    /// <summary>
    /// A null range keeps the previous one but still reloads.
    /// </summary>
    private Task RangeChanged(DateRange? range) { _range = range ?? _range; return LoadAsync(); }

    /// <summary>Sucursal, caja, usuario o acción: el registro se vuelve a pedir con el filtro puesto.</summary>
    private Task FilterAsync(Action set) { set(); return LoadAsync(); }

    private async Task LoadAsync()
    {
        _error = null;
        try
        {
            _alerts = await Fraud.GetFraudAlertsAsync(From, To, pendingOnly: false);
            // An empty action set goes out as null, so the query carries no action list; two
            // chosen actions go out as a two-item array.
            var page = await Antifraud.QueryAntifraudAsync(new AntifraudQuery(From, To, _branch, _register, _user,
                Actions: _actions.Count > 0 ? [.. _actions] : null, PageSize: 200));
            (_rows, _total) = (page.Items, page.Total);
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    private async Task ReviewAsync(FraudAlertDto alert)
    {
        var dialog = await Dialogs.ShowAsync<ReviewFraudDialog>(alert.Label,
            new DialogParameters<ReviewFraudDialog> { { x => x.Alert, alert } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }

    /// <summary>
    /// Only shows the row; nothing is reloaded.
    /// </summary>
    private Task DetailAsync(AntifraudRowDto row) => Dialogs.ShowAsync<AntifraudDetailDialog>(row.Action,
        new DialogParameters<AntifraudDetailDialog> { { x => x.Row, row } },
        new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });

    private async Task RulesAsync()
    {
        var dialog = await Dialogs.ShowAsync<FraudRulesDialog>("Reglas de antifraude", new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
