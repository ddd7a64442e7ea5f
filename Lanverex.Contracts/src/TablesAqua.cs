/*
 * Records for point-of-sale waiter options, for assigning tables under a nullable waiter id, and
 * for sending a waiter PIN.
 */
namespace Lanverex.Contracts;

public sealed record PosWaitersDto(WaiterModeKind Mode, bool ChangeBetweenSales, bool OnePerRegister, IReadOnlyList<WaiterOptionDto> Waiters);

public sealed record AssignTablesRequest(Guid? WaiterId, IReadOnlyList<Guid> TableIds);

public sealed record VerifyWaiterPinRequest(string Pin);
