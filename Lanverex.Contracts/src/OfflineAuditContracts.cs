using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>One audited POS event captured while offline (receipt print, reprint, …).</summary>
public sealed record OfflineAuditEventDto(
    Guid Id,
    Guid RegisterId,
    DateTime OccurredUtc,
    Guid? UserId,
    string User,
    string Action,
    IReadOnlyList<OfflineSaleLineDto> Lines,
    decimal Total);

/// <summary>Batch of queued audit events to flush to the server.</summary>
public sealed record OfflineAuditUploadRequest(IReadOnlyList<OfflineAuditEventDto> Events);
