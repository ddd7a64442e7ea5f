/*
 * Records an import's outcome as created and updated counts, plus errors tied to row numbers.
 */
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record ImportResultDto(
    int Created,
    int Updated,
    IReadOnlyList<ImportErrorDto> Errors,
    int StockAdjusted = 0);

public sealed record ImportErrorDto(int Row, string Message);
