using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>One payment leg of an offline sale.</summary>
public sealed record OfflinePaymentDto(
    PayMethod Method,
    decimal Amount,
    decimal? Tendered,
    Guid? MethodId,
    string Name,
    string Reference);

/// <summary>
/// A sale ticket recorded while the POS was disconnected, serializable as a POST body.
/// </summary>
public sealed record OfflineSaleDto(
    Guid Id,
    Guid RegisterId,
    string Number,
    DateTime IssuedUtc,
    string Cashier,
    IReadOnlyList<OfflineSaleLineDto> Lines,
    IReadOnlyList<OfflinePaymentDto> Payments,
    decimal Total,
    Guid? CashierId = null,
    Guid? WarehouseId = null,
    Guid? OperationKey = null,
    Guid? DraftId = null);

/// <summary>Upload batch — one POST carries all sales recorded offline.</summary>
public sealed record OfflineUploadRequest(IReadOnlyList<OfflineSaleDto> Sales);
