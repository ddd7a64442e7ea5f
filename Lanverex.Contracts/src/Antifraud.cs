/*
 * Immutable record shapes for antifraud reporting: one row per recorded action with its items,
 * plus totals grouped by action, by user, and by user and authorizer pair.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Seller, authorizer and amount are nullable, so a row can omit them.
/// </summary>
public sealed record AntifraudRowDto(
    Guid Id,
    DateTime OccurredUtc,
    string Action,
    Guid? RegisterId, string Register, string Branch,
    Guid? UserId, string User,
    Guid? SellerId, string? Seller,
    Guid? AuthorizedById, string? AuthorizedBy,
    decimal? Amount,
    string? Reference, string? Reason, string? Details,
    bool Offline, bool AfterPreBill,
    string Terminal,
    IReadOnlyList<AntifraudItemDto> Items);

public sealed record AntifraudTotalDto(string Action, int Count, decimal Amount);

/// <summary>
/// Authorized is an int count kept beside Count.
/// </summary>
public sealed record AntifraudPersonDto(Guid UserId, string User, int Count, decimal Amount, int Authorized);

public sealed record AntifraudPairDto(Guid UserId, string User, Guid AuthorizedById, string AuthorizedBy, int Count, decimal Amount);
