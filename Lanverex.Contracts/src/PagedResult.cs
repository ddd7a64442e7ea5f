/*
 * Generic page: the items plus a separately carried Total count.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Total);
