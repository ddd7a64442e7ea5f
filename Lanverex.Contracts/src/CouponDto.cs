/*
 * Carries one coupon's terms, validity window, use limits and running usage totals as an immutable
 * positional record.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Record equality compares every member, but BranchIds is compared by list reference, so two
/// equal-content lists make unequal records.
/// </summary>
public sealed record CouponDto(
    Guid        Id,
    string      Code,
    string      Name,
    CouponType  Kind,
    decimal     Value,
    decimal     MinPurchase,
    DateOnly?   ValidFrom,
    DateOnly?   ValidTo,
    int?        MaxUses,
    int?        MaxUsesPerCustomer,
    bool        Stackable,
    bool        IsActive,
    int         Uses,
    decimal     TotalDiscount,
    // Empty = every branch (the global default).
    IReadOnlyList<Guid>? BranchIds = null);
