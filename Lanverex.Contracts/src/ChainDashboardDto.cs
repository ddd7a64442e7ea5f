/*
 * Record pairing a UTC generation time with a read-only list of per-branch entries.
 */
namespace Lanverex.Contracts;

public sealed record ChainDashboardDto(DateTime GeneratedUtc, IReadOnlyList<BranchTodayDto> Branches);
