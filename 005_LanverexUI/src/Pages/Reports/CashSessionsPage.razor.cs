using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Los turnos de caja, los más recientes primero; cada uno abre su informe (<see cref="SessionReportDialog"/>).</summary>
[RequirePermission("reports.view")]
[Route("/reportes/turnos")]
public partial class CashSessionsPage
{
    [Inject] private IPosClient Pos { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private IReadOnlyList<CashSessionDto> _sessions = [];
    private bool _loading = true;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try { _sessions = await Pos.GetSessionsAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task OpenAsync(CashSessionDto session)
    {
        try
        {
            var report = await Pos.GetCashReportAsync(session.Id);
            await Dialogs.ShowAsync<SessionReportDialog>($"{session.RegisterName} · {session.OpenedUtc.ToBusinessTime():g}",
                new DialogParameters<SessionReportDialog> { { x => x.Report, report } },
                new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
