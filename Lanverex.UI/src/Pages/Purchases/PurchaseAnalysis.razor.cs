#pragma warning disable IDE0007, IDE0060, BL0007
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Reports;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Purchases;

/// <summary>
///   Análisis de compras en forma de dashboard: periodo contra periodo
///   anterior, compras por mes o por día, deuda con proveedores a hoy,
///   proveedores y productos más comprados, y un contraste compras vs
///   ventas.
/// </summary>
[RequirePermission("reports.view")]
[Route("/compras/analisis")]
public partial class PurchaseAnalysis
{
    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private ClientSession Session { get; set; } = null!;

    [Inject]
    private IBusinessReportsClient ReportsApi { get; set; } = null!;

    private DateRange _range = AnalysisPeriodBar.Of("month");

    /// <summary>
    /// Null asks for every origin; a value narrows to electronic or non-electronic invoices.
    /// </summary>
    private bool? _electronic;

    /// <summary>
    ///   Kpis cuya subida es mala.
    /// </summary>
    private static readonly string[] Inverse = ["Devoluciones y notas"];

    /// <summary>
    /// Stays null until a load succeeds.
    /// </summary>
    private PurchaseAnalysisDto? _d;

    private string Subtitle => _d is null
        ? "Comportamiento de las compras frente al periodo anterior."
        : $"Del {_d.From:dd/MM/yyyy} al {_d.To:dd/MM/yyyy}, frente a los mismos {(_d.ByMonth ? "meses" : "días")} justo antes.";

    /// <summary>La tendencia con su comparativa, lista para la gráfica.</summary>
    private static List<NxChartPoint> Points(IEnumerable<TrendPoint> trend) =>
        [.. trend.Select(p => new NxChartPoint(p.Label, p.Value, p.Compare, p.Detail))];

    /// <inheritdoc />
    protected override Task OnInitializedAsync() =>
        Session.Has("reports.view") ? LoadAsync() : Task.CompletedTask;

    private Task RangeChangedAsync(DateRange range)
    {
        _range = range;

        return LoadAsync();
    }

    private Task OriginChangedAsync(bool? electronic)
    {
        _electronic = electronic;

        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing first puts every panel back to its skeleton while loading. If the call throws,
        // _d stays null, so the skeletons remain and only the snackbar shows the error.
        _d = null;

        try
        {
            // A missing end falls back to the start, and a missing start to today, so a
            // half-chosen range asks for a single day.
            _d = await ReportsApi.GetPurchaseAnalysisAsync(
                DateOnly.FromDateTime(_range.Start ?? DateTime.Today),
                DateOnly.FromDateTime(_range.End ?? _range.Start ?? DateTime.Today),
                // Sin el módulo de facturación electrónica el filtro no se
                // ve y van todos los orígenes.
                Session.HasModule("EInvoicing") ? _electronic : null);
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
