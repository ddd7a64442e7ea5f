/*
 * Request record that carries only the id of one table.
 */
namespace Lanverex.Contracts;

public sealed record TableRequest(Guid TableId);
