using System;

namespace Lanverex.Contracts;

/// <summary>
/// Filter + paging for the sold/sales list, filtered by period, <see cref="Search"/>,
/// <see cref="Type"/>, <see cref="Electronic"/>, <see cref="Kind"/>, register, cashier, branch and seller.
/// </summary>
public sealed record SalesQuery(
    DateOnly? From = null,
    DateOnly? To = null,
    string? Search = null,
    int Skip = 0,
    int Take = 50,
    SaleType? Type = null,
    bool? Electronic = null,
    EDocKind? Kind = null,
    Guid? RegisterId = null,
    string? Cashier = null,
    Guid? BranchId = null,
    Guid? SellerId = null);
