using Lanverex.Domain.Cash;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Hands out the next consecutive number of a document.
/// </summary>
public interface INumberAllocator
{
    /// <summary>
    /// Each call consumes the next number of the series, so a number taken and then discarded
    /// leaves a gap.
    /// </summary>
    Task<string> NextAsync( SeriesKind kind, CancellationToken ct = default );

    /// <summary>Like <see cref="NextAsync"/>, but for a branch.</summary>
    Task<string> NextForBranchAsync( SeriesKind kind, Guid branchId, CancellationToken ct = default );

    /// <summary>
    /// Reserves a whole block of numbers. Returns the series prefix and the block's first number.
    /// </summary>
    Task<(string Prefix, long First)> ReserveBlockAsync( SeriesKind kind, int count, CancellationToken ct = default );
}
