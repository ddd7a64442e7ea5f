/*
 * Immutable positional records carrying waiter-related requests and results: PIN checks, order
 * transfers, table assignment and settings.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

public sealed record VerifyWaiterPinRequest(string Pin);

/// <summary>
/// Callers may omit MoveTables and AuthorizationId, which default to false and null.
/// </summary>
public sealed record TransferOrdersRequest(
    Guid? FromWaiterId,
    IReadOnlyList<Guid> OrderIds,
    Guid ToWaiterId,
    bool MoveTables = false,
    Guid? AuthorizationId = null);

public sealed record TransferResultDto(int Orders, int Tables, string ToWaiter);

public sealed record AssignTablesRequest(
    IReadOnlyList<Guid> TableIds,
    Guid? WaiterId);

public sealed record WaiterSettingsDto(
    WaiterModeKind Mode,
    TipSplitKind TipSplit,
    decimal KitchenTipPercent);
