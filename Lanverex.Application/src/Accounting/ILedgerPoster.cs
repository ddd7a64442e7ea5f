using Lanverex.Application.Abstractions;

namespace Lanverex.Application.Accounting;

/// <summary>
/// Records the double-entry journal for a business event (sale, credit note, receivable payment).
/// </summary>
public interface ILedgerPoster
{
    /// <summary>Records an entry.</summary>
    Task PostAsync( LedgerBatch batch, CancellationToken ct );
}
