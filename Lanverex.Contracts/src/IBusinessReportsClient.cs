using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Informes del negocio: reportes tabulares y análisis de ventas y compras.
/// </summary>
public interface IBusinessReportsClient
{
    /// <summary>Reporte tabular identificado por su clave.</summary>
    Task<ReportTableDto> RunReportAsync(string key, ReportQuery query,
        CancellationToken ct = default);

    /// <summary>Sucursales y cajas que consultan los informes.</summary>
    Task<ReportFilterOptionsDto> GetReportFiltersAsync(CancellationToken ct = default);

    /// <summary>Análisis de ventas de un rango de fechas.</summary>
    Task<SalesAnalysisDto> GetSalesAnalysisAsync(DateOnly from, DateOnly to,
        Guid? branchId = null, bool? electronic = null, CancellationToken ct = default,
        Guid? registerId = null, Guid? sellerId = null);

    /// <summary>Análisis de compras de un rango de fechas.</summary>
    Task<PurchaseAnalysisDto> GetPurchaseAnalysisAsync(DateOnly from, DateOnly to,
        bool? electronic = null, CancellationToken ct = default);
}
