namespace Lanverex.Contracts;

/// <summary>Reportes de ventas, impuestos, tablero y exportación.</summary>
public interface IReportsClient
{
    /// <summary>Ventas del período agrupadas por <paramref name="grouping"/>.
    /// <paramref name="scope"/> acota por empresa/sucursal/caja/usuario.</summary>
    Task<SalesReportDto> GetSalesReportAsync(DateOnly from, DateOnly to, SalesGrouping grouping,
        CancellationToken ct = default, SalesScope? scope = null);

    /// <summary>
    /// electronic is nullable and defaults to null. Unlike the sales report, this takes no
    /// SalesScope.
    /// </summary>
    Task<TaxReportDto> GetTaxReportAsync(DateOnly from, DateOnly to, bool? electronic = null,
        CancellationToken ct = default);

    /// <summary>
    /// Takes no period.
    /// </summary>
    Task<DashboardDto> GetDashboardAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns the export as raw bytes.
    /// </summary>
    Task<byte[]> ExportAsync(ExportRequest request, CancellationToken ct = default);
}
