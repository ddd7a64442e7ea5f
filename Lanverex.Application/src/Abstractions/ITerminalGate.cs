using Lanverex.Contracts;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Abstractions;

/// <summary>
/// Decides who may sit at a terminal.
/// </summary>
public interface ITerminalGate
{
	/// <summary>
	/// Admits a user to the terminal named in the request and returns the terminal's id.
	/// </summary>
	Task<Guid?> AdmitAsync( User user, Role role, PinLoginRequest request, CancellationToken ct = default );

	/// <summary>Whether a terminal may be worked at.</summary>
	Task<bool> CanWorkAsync( Guid terminalId, CancellationToken ct = default );

	/// <summary>
	/// Whether someone at this terminal may take orders.
	/// </summary>
	Task<bool> IsOrderTakerAsync( Guid terminalId, CancellationToken ct = default );

	/// <summary>
	/// Whether this device has been approved.
	/// </summary>
	Task<bool> IsApprovedDeviceAsync( string deviceId, CancellationToken ct = default );

	/// <summary>
	/// Whether a new device must be approved before it is admitted.
	/// </summary>
	bool ApprovalRequired { get; }
}
