using Lanverex.Contracts;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Reports and removes groups of operational data. See <see cref="DataResetGroup"/> for the groups.
/// </summary>
public interface IDataResetStore
{
	/// <summary>How many rows each group holds.</summary>
	Task<IReadOnlyDictionary<DataResetGroup, long>> CountAsync( CancellationToken ct = default );

	/// <summary>How many cash sessions are still open.</summary>
	Task<int> OpenSessionsAsync( CancellationToken ct = default );

	/// <summary>How many invoices were issued under production settings.</summary>
	Task<int> ProductionInvoicesAsync( CancellationToken ct = default );

	/// <summary>The same for payroll documents.</summary>
	Task<int> ProductionPayrollAsync( CancellationToken ct = default );

	/// <summary>
	/// Removes the named groups and reports what each removed.
	/// </summary>
	Task<IReadOnlyDictionary<string, long>> ResetAsync(
	IReadOnlySet<DataResetGroup> groups,
	Guid userId,
	DateTime nowUtc,
	CancellationToken ct = default );

}
