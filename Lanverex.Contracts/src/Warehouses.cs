namespace Lanverex.Contracts;

/// <summary>Bodega del tenant para el admin web.</summary>
public sealed record WarehouseDto(Guid Id, string Name, Guid BranchId, string BranchName, bool IsDefault, bool IsActive);

/// <summary>Crear/editar bodega.</summary>
public sealed record SaveWarehouseRequest(
    string Name,
    Guid BranchId,
    bool IsDefault,
    bool IsActive);
