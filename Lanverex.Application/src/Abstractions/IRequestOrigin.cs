namespace Lanverex.Application.Abstractions;

/// <summary>
/// Where the current request comes from, and whether it is remote.
/// </summary>
public interface IRequestOrigin
{
	bool IsRemote { get; }

	/// <summary>The address of the client making the request.</summary>
	string ClientAddress { get; }
}
