namespace Lanverex.Contracts;

/// <summary>Filtros del reporte Antifraude.</summary>
public sealed record AntifraudQuery(
    DateOnly From,
    DateOnly To,
    Guid? BranchId = null,
    Guid? RegisterId = null,
    Guid? UserId = null,
    Guid? SellerId = null,
    Guid? AuthorizedById = null,
    bool OnlyAuthorized = false,
    IReadOnlyList<string>? Actions = null,
    string? Product = null,
    decimal? MinAmount = null,
    bool OnlyAfterPreBill = false,
    bool OnlyOffline = false,
    int Page = 0,
    int PageSize = 50);

/// <summary>Detalle resumido de una venta involucrada en un evento antifraude.</summary>
public sealed record AntifraudItemDto(string Code, string Name, decimal Quantity, decimal UnitPrice, decimal Total);
