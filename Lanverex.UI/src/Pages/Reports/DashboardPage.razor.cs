using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// El tablero del día: la venta en vivo (<c>reports/live</c>), la comparación con la semana pasada
/// (<c>reports/dashboard</c>) y la venta de cada sede (<c>reports/chain</c>).
/// </summary>
[RequirePermission("reports.view")]
[Route("/reportes/tablero")]
public partial class DashboardPage
{
    [Inject] private ILiveDashboardClient Live { get; set; } = default!;
    [Inject] private IReportsClient Reports { get; set; } = default!;

    private LiveDashboardDto? _live;
    private DashboardDto? _dash;
    private ChainDashboardDto? _chain;
    private bool _busy;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            _live = await Live.GetLiveDashboardAsync();
            _dash = await Reports.GetDashboardAsync();
            _chain = await Live.GetChainDashboardAsync();
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>Las filas del servidor como barras, cada una con su parte del total.</summary>
    private static IReadOnlyList<RankItem> Rank(IReadOnlyList<SalesReportRow> rows)
    {
        var total = rows.Sum(r => r.Total);
        return rows.Select(r => new RankItem(r.Label, r.Total, total == 0 ? 0 : Math.Round(r.Total * 100 / total, 1))).ToList();
    }
}
