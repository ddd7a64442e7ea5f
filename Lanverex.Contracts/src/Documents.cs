/*
 * Declares immutable positional records for quote details, layaway counts by status, and the
 * requests that create or cancel a layaway; they only carry data.
 */
namespace Lanverex.Contracts;

public sealed record QuoteDto(Guid Id, QuoteType Type, string Number, DateTime CreatedUtc,
    Guid CustomerId, string CustomerName, string? CustomerDocument,
    DateOnly? ValidUntil, string? Notes, string User,
    QuoteState Status, bool IsExpired, string? SaleNumber, decimal Total,
    IReadOnlyList<DocumentLineDto> Lines);

public sealed record LayawayCountsDto(int Due, int Paid, int Done, int Cancelled);

/// <summary>
/// DueOn may be null.
/// </summary>
public sealed record CreateLayawayRequest(DateOnly? DueOn, ReceivePaymentRequest FirstPayment);

/// <summary>
/// AuthorizationId defaults to null, so callers can leave it out.
/// </summary>
public sealed record CancelLayawayRequest(
    Guid RegisterId, string Reason, LayawayRefund Refund, Guid? AuthorizationId = null);
