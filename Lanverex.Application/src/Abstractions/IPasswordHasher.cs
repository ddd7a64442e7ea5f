namespace Lanverex.Application.Abstractions;

/// <summary>
/// Stores and verifies secrets such as a PIN without keeping them readable.
/// </summary>
public interface IPasswordHasher
{
	/// <summary>
	/// A salted hash, for verification only.
	/// </summary>
	string Hash( string secret );

	/// <summary>True when the secret matches the hash.</summary>
	bool Verify( string secret, string hash );

	/// <summary>
	/// A one-way reduction of a PIN that can be looked up.
	/// </summary>
	string ComputeLookup( string pin );
}
