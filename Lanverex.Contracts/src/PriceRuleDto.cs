/*
 * Holds one price rule as an immutable positional record, with Scope, Kind and DaysMask kept as
 * plain integers.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Callers may omit the trailing parameters: quantities and Priority default to zero, Stackable to
/// false, and both ID lists to null.
/// </summary>
public sealed record PriceRuleDto(
    Guid Id, string Name, int Scope, Guid? TargetId, string Target, int Kind, decimal Value,
    int DaysMask, TimeOnly StartTime, TimeOnly EndTime, DateOnly? ValidFrom, DateOnly? ValidTo,
    bool IsActive, bool ActiveNow, int BuyQuantity = 0, int PayQuantity = 0,
    int Priority = 0, bool Stackable = false,
    IReadOnlyList<Guid>? BrandIds = null, IReadOnlyList<Guid>? BranchIds = null);
