using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// One kind of record a report can be drawn from.
/// </summary>
public interface IDocumentSource : IFactoryDesignProvider
{
    ReportSourceDto Info { get; }

    /// <summary>
    /// Loads one record by id, shaped by options.
    /// </summary>
    Task<ReportDataSet> LoadAsync( Guid id, DocumentLoadOptions options, CancellationToken ct = default );

    /// <summary>The record's id, from the number it is named by.</summary>
    Task<Guid?> FindAsync( string number, CancellationToken ct = default );

    /// <summary>
    /// A dataset that needs no id, unlike LoadAsync.
    /// </summary>
    ReportDataSet Sample();
}
