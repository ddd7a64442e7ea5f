/*
 * Contract for adding audit entries, listing a limited number back, and counting them.
 */
using Lanverex.Domain.Auditing;

namespace Lanverex.Application.Abstractions;

/// <summary>Append-only ledger of sensitive actions.</summary>
public interface IAuditLog
{
	void Add(AuditEntry entry);
	Task<IReadOnlyList<AuditEntry>> RecentAsync(int take, CancellationToken ct = default);
	/// <summary>
	/// The count is filtered by action, user and start time.
	/// </summary>
	Task<int> CountSinceAsync(string action, Guid userId, DateTime sinceUtc, CancellationToken ct = default);
}
