/*
 * Category read shape carrying id and product count; the save request omits both.
 */
using System;

namespace Lanverex.Contracts;

public sealed record CategoryDto(Guid Id, string Name, int SortOrder, bool IsActive, int ProductCount);

public sealed record SaveCategoryRequest(string Name, int SortOrder, bool IsActive);
