/*
 * Describes one cash movement, plus who voided it, why and when.
 */
namespace Lanverex.Contracts;

public sealed record CashMovementDto(
    Guid Id,
    string Direction,
    decimal Amount,
    string? Description,
    DateTime MovedUtc,
    bool Void,
    string? VoidReason,
    string? User,
    string? AuthorizedBy,
    DateTime? VoidedUtc);
