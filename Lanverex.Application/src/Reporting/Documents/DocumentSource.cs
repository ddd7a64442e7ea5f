using Lanverex.Contracts;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// Base de una fuente de documentos impresos: declara su <b>esquema</b> —<see cref="Schema"/>— y el
/// resto se deriva solo.
/// </summary>
public abstract class DocumentSource<T> : IDocumentSource, IFactoryDesignProvider
{
    /// <summary>Los campos y colecciones que el esquema ofrece, con los que se arma el sample.</summary>
    protected abstract DocumentSchema<T> Schema { get; }

    /// <summary>El formato de página recomendado para estos documentos.</summary>
    protected virtual ReportPageSize DefaultPage => ReportPageSize.Roll80;

    /// <summary>Los diseños de fábrica que esta fuente ofrece al catálogo.</summary>
    public abstract IEnumerable<FactoryDesign> FactoryDesigns();

    /// <summary>
    /// Built once on first read and then reused, so the schema and the descriptive properties are
    /// read only that one time.
    /// </summary>
    public ReportSourceDto Info => _info ??= new ReportSourceDto(Key, Name, Description, false,
        Schema.Fields, Schema.Lists, Group, DefaultPage);
    private ReportSourceDto? _info;

    protected abstract string Key { get; }
    protected abstract string Name { get; }
    protected abstract string Description { get; }
    protected abstract string Group { get; }

    public abstract Task<Guid?> FindAsync(string? number, CancellationToken ct = default);

    protected abstract Task<T?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct);

    public async Task<ReportDataSet?> LoadAsync(Guid id, DocumentLoadOptions options, CancellationToken ct = default)
    {
        var document = await GetAsync(id, options, ct);
        // An unknown id yields null rather than an empty data set.
        return document is null ? null : Schema.Build(document);
    }

    /// <summary>
    /// The sample fills each list with a single line.
    /// </summary>
    public ReportDataSet Sample() => Schema.Sample(rows: 1);
}
