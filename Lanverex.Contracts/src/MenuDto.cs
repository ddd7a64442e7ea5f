/*
 * Immutable records for a menu: categories, products and modifier groups, where each product holds
 * its category and modifier groups as Guid ids.
 */
namespace Lanverex.Contracts;

public sealed record MenuDto(
    IReadOnlyList<MenuCategoryDto> Categories,
    IReadOnlyList<MenuProductDto> Products,
    IReadOnlyList<ModifierGroupDto> ModifierGroups,
    string? HappyHour);

public sealed record MenuCategoryDto(Guid Id, string Name);

/// <summary>
/// The last four parameters have defaults, so callers may omit them when constructing a product.
/// </summary>
public sealed record MenuProductDto(
    Guid Id,
    string? Code,
    string Name,
    Guid? CategoryId,
    decimal Price,
    decimal BasePrice,
    bool SoldOut,
    CourseKind Course,
    Guid? StationId,
    IReadOnlyList<Guid> ModifierGroupIds,
    bool AllowsFraction,
    bool QuickAccess,
    string? ImageVersion = null,
    bool HasVariants = false,
    Guid? ParentId = null,
    bool SoldByWeight = false);
