/*
 * Holds the request record for creating a sale: its lines and payments, the customer, register,
 * warehouse and seller ids, and trailing optional settings that are null or false when a caller
 * leaves them out.
 */
namespace Lanverex.Contracts;

public sealed record CreateSaleRequest(
    IReadOnlyList<CreateSaleLine> Lines,
    Guid? CustomerId,
    string? CustomerName,
    Guid? CashRegisterId,
    Guid? WarehouseId,
    IReadOnlyList<PayLine> Payments,
    bool Pending,
    Guid? SellerId,
    string? Notes,
    decimal? AmountTendered=null,
    bool Priority=false,
    DateTimeOffset? OccurredAt=null,
    bool QuoteConversion=false,
    string? IdempotencyKey=null,
    Guid? LayawayId=null,
    Guid? ServiceOrderId=null,
    string? ReferenceName=null,
    DateOnly? CreditDueDate=null,
    decimal? CreditPaymentDebt=null,
    decimal? CreditPaymentFee=null);
