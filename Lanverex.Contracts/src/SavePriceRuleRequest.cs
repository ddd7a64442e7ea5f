using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

// Regla de precio + a que marcas y sucursales aplica.
public sealed record SavePriceRuleRequest(
    string Name,
    int Scope,
    Guid? TargetId,
    int Kind,
    decimal Value,
    int DaysMask,
    TimeOnly StartTime,
    TimeOnly EndTime,
    DateOnly? ValidFrom,
    DateOnly? ValidTo,
    bool IsActive,
    int BuyQuantity = 0,
    int PayQuantity = 0,
    int Priority = 0,
    bool Stackable = false,
    IReadOnlyList<Guid>? BrandIds = null,
    IReadOnlyList<Guid>? BranchIds = null);
