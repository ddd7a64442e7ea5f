using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Reports;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Sales;

/// <summary>
/// Análisis de ventas del comercio: la venta neta frente al periodo inmediato
/// anterior, con su variación, su tendencia y los reportes más detallados
/// (productos, categorías, cajeros y medios de pago).
///
/// Todo sale de una sola consulta para el rango elegido; los indicadores se
/// calculan en la API, nunca en el cliente.
/// </summary>
[RequirePermission("reports.view")]
[Route("/ventas/analisis")]
public partial class SalesAnalysis
{
    private const string ReportsIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M19,7H9C7.9,7,7,7.9,7,9v10c0,1.1,0.9,2,2,2h10c1.1,0,2-0.9,2-2V9C21,7.9,20.1,7,19,7z M19,10L19,10c0,0.55-0.45,1-1,1h-8 c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h8C18.55,9,19,9.45,19,10z M13,15v-2h2v2H13z M15,17v2h-2v-2H15z M11,15H9v-2h2V15z M17,13 h2v2h-2V13z M9,17h2v2H9V17z M17,19v-2h2v2H17z M6,17H5c-1.1,0-2-0.9-2-2V5c0-1.1,0.9-2,2-2h10c1.1,0,2,0.9,2,2v1h-2V5H5v10h1V17z\"/></g>";

    private DateRange _range = AnalysisPeriodBar.Of("month");

    private SalesScope _scope = new(null, null, null);

    private bool? _electronic;

    private SalesAnalysisDto? _d;

    /// <summary>Identifica la consulta más reciente; solo su respuesta se muestra.</summary>
    private int _loadVersion;

    /// <summary>Subtítulo con el periodo analizado.</summary>
    private string Subtitle => _d is null
        ? "Comportamiento de las ventas frente al periodo anterior."
        : $"Del {_d.From:dd/MM/yyyy} al {_d.To:dd/MM/yyyy}, frente a los mismos {(_d.ByMonth ? "meses" : "días")} justo antes.";

    /// <summary>Indicadores cuya variación se lee al revés.</summary>
    private static readonly string[] Inverse = ["Devoluciones"];

    /// <summary>Los puntos de la tendencia, en la forma que pintan los gráficos compartidos.</summary>
    private List<NxChartPoint> TrendPoints =>
        _d?.Trend.Select(p => new NxChartPoint(p.Label, p.Value, p.Compare, p.Detail)).ToList() ?? [];

    /// <summary>
    /// El periodo en el que más se vendió, que el gráfico resalta.
    /// <c>null</c> si el periodo no tuvo ventas.
    /// </summary>
    private int? PeakIndex
    {
        get
        {
            // No positive value means no peak, so an all-zero trend highlights nothing.
            if (_d?.Trend is not { Count: > 0 } trend || !trend.Any(p => p.Value > 0m))
            {
                return null;
            }

            // On ties MaxBy keeps the earliest period.
            return trend.Select((p, i) => (p, i)).MaxBy(x => x.p.Value).i;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Without the permission nothing is queried.
        if (!Session.Has("reports.view"))
        {
            return;
        }

        await LoadAsync();
    }

    private Task RangeChangedAsync(DateRange range)
    {
        _range = range;
        return LoadAsync();
    }

    private Task ScopeChangedAsync(SalesScope scope)
    {
        _scope = scope;
        return LoadAsync();
    }

    private Task OriginChangedAsync(bool? electronic)
    {
        _electronic = electronic;
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing the result first puts every card back on its skeleton while the query runs. If
        // the call fails, the skeletons stay and only the snackbar reports the error.
        var version = ++_loadVersion;
        _d = null;

        try
        {
            var from = DateOnly.FromDateTime(_range.Start ?? DateTime.Today);
            // A missing end falls back to the start, so a range with only a start is queried as
            // that single day. With neither, both ends are today.
            var to = DateOnly.FromDateTime(_range.End ?? _range.Start ?? DateTime.Today);
            var result = await ReportsApi.GetSalesAnalysisAsync(
                from, to, _scope.BranchId,
                Session.HasModule("EInvoicing") ? _electronic : null,
                default,
                _scope.RegisterId,
                _scope.SellerId);
            if (version == _loadVersion)
            {
                _d = result;
            }
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
