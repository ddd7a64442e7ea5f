/*
 * Declares records for waiter mode, waiter settings and waiter performance, and the records for
 * settling and paying tips.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Same fields as SellerModeDto, typed with WaiterModeKind instead.
/// </summary>
public sealed record WaiterModeDto(WaiterModeKind Mode, bool ChangeBetweenSales, bool OnePerRegister, decimal VolumeDiscountPercent);

public sealed record WaiterSettingsDto(bool HideReady, bool AutoAttendSent, IReadOnlyList<Guid> AffectedStationIds);

public sealed record WaiterPerformanceDto(
    IReadOnlyList<WaiterPerformanceRow> Waiters,
    decimal TipsOnBill,
    decimal TipPool);

/// <summary>
/// WaiterId and EmployeeId are both nullable, so a row may carry either id, both or neither.
/// </summary>
public sealed record WaiterPerformanceRow(
    Guid? WaiterId,
    Guid? EmployeeId,
    string Name,
    int Orders,
    int Covers,
    decimal Sales,
    decimal Discounts,
    decimal Courtesies,
    decimal TipsTotal,
    decimal TipToWaiter,
    decimal TipToPool,
    decimal TipSettled);

public sealed record WaiterProductRow(Guid ProductId, string Name, int Quantity, decimal Amount);

public sealed record TipSettlementDto(DateOnly From, DateOnly To, decimal Pending, IReadOnlyList<TipParticipantDto> Participants);

public sealed record TipParticipantDto(Guid? WaiterId, Guid? EmployeeId, string Name, decimal Amount, decimal PreviouslySettled);

/// <summary>
/// OrderIds and Split are optional and default to null. Lines carries paid amounts keyed by waiter
/// or employee id.
/// </summary>
public sealed record PayTipsRequest(
    DateOnly From,
    DateOnly To,
    Guid TreasuryAccountId,
    Guid TipsPointId,
    PayMethod Method,
    Guid? PrepaidAccountId,
    string? Reference,
    string? Note,
    IReadOnlyList<TipPaidLine> Lines,
    IReadOnlyList<Guid>? OrderIds = null,
    TipSplitKind? Split = null);

public sealed record TipPaidLine(Guid? WaiterId, Guid? EmployeeId, decimal Amount);

public sealed record PayTipsResult(Guid CashReceiptId, string CashReceiptNumber, decimal Total, IReadOnlyList<ChargeResultLine> Lines);
