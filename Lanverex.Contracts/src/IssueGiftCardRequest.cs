using System;

namespace Lanverex.Contracts;

/// <summary>Issue a gift card, charged like a payment.</summary>
public sealed record IssueGiftCardRequest(
    GiftCardType Type, decimal Amount, DateOnly? ExpiresOn, Guid? CustomerId, string? Code,
    ReceivePaymentRequest Payment);
