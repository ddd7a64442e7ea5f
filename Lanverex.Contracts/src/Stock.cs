/*
 * Immutable request shapes for stock adjustments and warehouse transfers; they carry data only,
 * with no validation or behavior.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Serials, LotNumber and ExpiresOn are optional and default to null when a line leaves them out.
/// </summary>
public sealed record FullAdjustmentLineInput(Guid ProductId, decimal QuantityDelta,
    IReadOnlyList<string>? Serials = null, string? LotNumber = null, DateOnly? ExpiresOn = null);
public sealed record FullAdjustmentRequest(AdjustmentCause Cause, string Notes, Guid? WarehouseId,
    IReadOnlyList<FullAdjustmentLineInput> Lines, Guid? OperationKey = null);

public sealed record TransferLineInput(Guid ProductId, decimal Quantity, IReadOnlyList<string>? Serials = null);
/// <summary>
/// SellerId defaults to null here, as it does in the receive and return requests.
/// </summary>
public sealed record TransferRequest(Guid FromWarehouseId, Guid ToWarehouseId, string Notes,
    IReadOnlyList<TransferLineInput> Lines, Guid? SellerId = null);
public sealed record ReceiveTransferRequest(Guid? SellerId = null);
public sealed record ReturnTransferRequest(string Reason, string ConfirmNumber, Guid? SellerId = null);
