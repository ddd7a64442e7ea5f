/*
 * Pairs one branch with one warehouse, each given by id and display name.
 */
namespace Lanverex.Contracts;

public sealed record BranchWarehouseDto(Guid BranchId, string BranchName, Guid WarehouseId, string WarehouseName);
