/*
 * Holds a page of items alongside its Total, Skip and Take values.
 */
namespace Lanverex.Contracts;

public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Skip,
    int Take);
