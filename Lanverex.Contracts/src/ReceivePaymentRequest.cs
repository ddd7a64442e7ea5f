namespace Lanverex.Contracts;

/// <summary>Entrada de pago sobre una caja abierta.</summary>
public sealed record ReceivePaymentRequest(
    Guid RegisterId,
    PayMethod Method,
    decimal Amount,
    decimal? Tendered = null,
    Guid? MethodId = null,
    string? Reference = null,
    string? CardBrand = null,
    string? CardLast4 = null,
    string? ApprovalCode = null,
    string? Note = null,
    Guid? OperationKey = null);
