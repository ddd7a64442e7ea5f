using System;

namespace Lanverex.Contracts;

/// <summary>A gift card as exposed by the API (balance view).</summary>
public sealed record GiftCardDto(
    Guid Id, string Code, GiftCardType Type, decimal InitialAmount, decimal Balance,
    DateOnly? ExpiresOn, string? Customer, DateTime IssuedUtc, bool IsActive, bool IsExpired);
