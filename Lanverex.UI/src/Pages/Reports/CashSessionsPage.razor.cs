/*
 * Lists cash sessions for a range, which defaults to DocumentFilterBar.Recent(), filtered by
 * register, user text and differences only. The register list is read once for the filter. Each
 * filter change stores its value and rereads the sessions. Opening a row first fetches its cash
 * report and only then shows it in SessionReportDialog.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Los turnos de caja de un periodo, los más recientes primero, por caja, usuario o solo los que
/// cerraron con diferencia, con lo esperado, lo contado y la diferencia (<c>cash/sessions/search</c>); cada uno
/// abre su informe (<see cref="SessionReportDialog"/>).</summary>
[RequirePermission("reports.view")]
[Route("/reportes/turnos")]
public partial class CashSessionsPage
{
    [Inject] private IPosClient Pos { get; set; } = default!;
    [Inject] private IStoreClient Stores { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private IReadOnlyList<CashSessionRowDto> _sessions = [];
    private IReadOnlyList<RegisterAdminDto> _registers = [];
    private DateRange? _range = DocumentFilterBar.Recent();
    private Guid? _register;
    private string? _user;
    private bool _onlyDifferences;
    private bool _loading = true;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        // A failure here still lets the sessions load; the register filter simply has no choices.
        try { _registers = await Stores.GetRegistersAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // The range and user text go through DocumentFilterBar helpers, and a null _register
            // is passed as is.
            _sessions = await Pos.QuerySessionsAsync(new CashSessionsQuery(DocumentFilterBar.From(_range), DocumentFilterBar.To(_range),
                _register, OnlyDifferences: _onlyDifferences, User: DocumentFilterBar.Text(_user)));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private Task RangeChanged(DateRange? r) { _range = r; return LoadAsync(); }
    private Task UserChanged(string? s) { _user = s; return LoadAsync(); }
    private Task RegisterChanged(Guid? r) { _register = r; return LoadAsync(); }
    private Task DifferencesChanged(bool v) { _onlyDifferences = v; return LoadAsync(); }

    private async Task OpenAsync(CashSessionDto session)
    {
        try
        {
            // The report is fetched before the dialog opens, so a failed fetch shows the error and
            // no dialog.
            var report = await Pos.GetCashReportAsync(session.Id);
            // The title joins the register name with the opening time, converted by ToBusinessTime
            // and formatted with the short general pattern.
            await Dialogs.ShowAsync<SessionReportDialog>($"{session.RegisterName} · {session.OpenedUtc.ToBusinessTime():g}",
                new DialogParameters<SessionReportDialog> { { x => x.Report, report } },
                new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
