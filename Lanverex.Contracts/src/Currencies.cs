/*
 * Currency data as read, plus a save request that leaves out Id, IsLegal and IsReference.
 */
namespace Lanverex.Contracts;

public sealed record CurrencyDto(
    Guid Id,
    string Code,
    string Name,
    string? Symbol,
    int Decimals,
    bool IsActive,
    bool IsLegal,
    bool IsReference);

public sealed record SaveCurrencyRequest(
    string Code,
    string Name,
    string? Symbol,
    int Decimals,
    bool IsActive);
