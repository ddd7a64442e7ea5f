namespace Lanverex.Contracts;

/// <summary>Payload para crear/editar una sede.</summary>
public sealed record SaveBranchRequest(
    string Code,
    string Name,
    string? Address,
    string? Phone,
    Guid? PriceListId,
    bool IsActive,
    string? SalePrefix = null,
    long SaleNextNumber = 1,
    string? ReturnPrefix = null,
    long ReturnNextNumber = 1);
