/*
 * Immutable records that carry waiter data: a full listing row, a save request with optional PIN
 * fields, a short option entry, and a point-of-sale set pairing a waiter mode with those options.
 */
namespace Lanverex.Contracts;

public sealed record WaiterDto(
    Guid Id,
    string Code,
    string Name,
    string DocumentNumber,
    string Phone,
    IReadOnlyList<Guid> BranchIds,
    string BranchNames,
    Guid? UserId,
    string UserName,
    decimal TipPoints,
    bool HasPin,
    bool IsActive,
    int OpenOrders,
    int Tables);

/// <summary>
/// Pin and ClearPin default to null and false, so callers may omit both.
/// </summary>
public sealed record SaveWaiterRequest(
    string Code,
    string Name,
    string DocumentNumber,
    string Phone,
    IReadOnlyList<Guid> BranchIds,
    Guid? UserId,
    decimal TipPoints,
    bool IsActive,
    string? Pin = null,
    bool ClearPin = false);

public sealed record WaiterOptionDto(
    Guid Id,
    string Code,
    string Name,
    bool HasPin);

/// <summary>
/// OrderTaker defaults to false when the caller omits it.
/// </summary>
public sealed record PosWaitersDto(
    WaiterModeKind Mode,
    IReadOnlyList<WaiterOptionDto> Waiters,
    Guid? MyWaiterId,
    bool OrderTaker = false);
