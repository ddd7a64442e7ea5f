/*
 * Immutable records carrying a modifier group with its options out to callers, and the shape a
 * caller sends to save a group.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Callers that omit the trailing arguments get Kind Choose, AllowsHalves false and HalfPricing
/// Highest.
/// </summary>
public sealed record ModifierGroupDto(
    Guid Id,
    string Name,
    bool Required,
    int MinSelect,
    int MaxSelect,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<ModifierOptionDto> Options,
    ModifierKindDto Kind = ModifierKindDto.Choose,
    bool AllowsHalves = false,
    HalfPricingKind HalfPricing = HalfPricingKind.Highest);

/// <summary>
/// ProductId, ProductName and ProductUnit default to null and Quantity to 0m when not given.
/// </summary>
public sealed record ModifierOptionDto(
    Guid Id,
    string Name,
    decimal Price,
    bool IsActive,
    Guid? ProductId = null,
    decimal Quantity = 0m,
    string? ProductName = null,
    string? ProductUnit = null);

/// <summary>
/// Unlike ModifierGroupDto, Kind here is nullable and defaults to null rather than Choose.
/// </summary>
public sealed record SaveModifierGroupRequest(
    string Name,
    bool Required,
    int MinSelect,
    int MaxSelect,
    int SortOrder,
    bool IsActive,
    IReadOnlyList<SaveModifierOptionInput> Options,
    ModifierKindDto? Kind = null,
    bool AllowsHalves = false,
    HalfPricingKind HalfPricing = HalfPricingKind.Highest);
