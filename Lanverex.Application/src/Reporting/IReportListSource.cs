using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting;

/// <summary>Fuente de datos de un reporte del catálogo: cada reporte es un <i>listado tabular</i>.</summary>
public interface IReportListSource
{
    ReportSourceDto Info { get; }
    /// <summary>
    /// By default every source is available and fits any layout and filters.
    /// </summary>
    bool Available => true;

    bool Fits(ReportLayout layout, IReadOnlyDictionary<string, string> filters)
        => true;

    Task<ReportDataSet> LoadAsync(
        Actor actor,
        ReportPeriod period,
        IReadOnlyDictionary<string, string> filters,
        CancellationToken ct = default);
}

/// <summary>Periodo de un reporte: días de negocio, ambos incluidos.</summary>
public readonly record struct ReportPeriod(DateOnly From, DateOnly To);
