/*
 * Immutable record contracts: an antifraud summary with breakdowns, counts and decimal amounts,
 * plus option lists for choosing branches, registers, users and actions.
 */
namespace Lanverex.Contracts;

public sealed record AntifraudSummaryDto(IReadOnlyList<AntifraudTotalDto> ByAction, IReadOnlyList<AntifraudPersonDto> ByUser, IReadOnlyList<AntifraudPairDto> Pairs, int Count, decimal Amount, int Authorized, decimal AuthorizedAmount, int AfterPreBill, decimal AfterPreBillAmount, int Offline);

/// <summary>
/// Id-and-name pair reused by the branch, register and user option lists.
/// </summary>
public sealed record AntifraudOptionDto(Guid Id, string Name);
public sealed record AntifraudOptionsDto(IReadOnlyList<AntifraudOptionDto> Branches, IReadOnlyList<AntifraudOptionDto> Registers, IReadOnlyList<AntifraudOptionDto> Users, IReadOnlyList<string> Actions);
