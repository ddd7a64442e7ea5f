namespace Lanverex.Contracts;

/// <summary>
/// DTO del comprobante no fiscal imprimible.
/// </summary>
public sealed record ReceiptDto(
    Guid Id,
    string Number,
    DateTime IssuedUtc,
    string Purpose,
    string Target,
    PayMethod Method,
    string MethodName,
    decimal Amount,
    decimal Change,
    string? Reference,
    string? User,
    string? Customer,
    string? Note = null);
