/*
 * Carries every field needed to save one kitchen display ad.
 */
namespace Lanverex.Contracts;

public sealed record SaveKitchenDisplayAdRequest(KitchenDisplayAdKind Kind, Guid? GroupId, Guid? ProductId, string? WelcomeLine, string? Note, string Message, string ColorToken, bool IsActive);
