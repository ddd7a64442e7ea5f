/*
 * Request record naming a register and, optionally, a list of item ids.
 */
namespace Lanverex.Contracts;

public sealed record BillOrderRequest(Guid RegisterId, IReadOnlyList<Guid>? ItemIds = null);
