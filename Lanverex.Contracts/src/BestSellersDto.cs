/*
 * Immutable records for a best-seller report over a date range: ranked product rows with quantity,
 * total, share and documents, plus a total.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record BestSellerRow(
    int Rank,
    Guid ProductId,
    string Code,
    string Name,
    string? Category,
    decimal Quantity,
    decimal Total,
    decimal SharePercent,
    int Documents);

public sealed record BestSellersDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<BestSellerRow> Rows,
    decimal Total);
