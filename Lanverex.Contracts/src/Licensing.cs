/*
 * A module record and its save request, which differ only by Id.
 */
namespace Lanverex.Contracts;

public sealed record ModuleDto(Guid Id, string Code, string Name, decimal MonthlyPrice, bool IsActive);

public sealed record SaveModuleRequest(string Code, string Name, decimal MonthlyPrice, bool IsActive);
