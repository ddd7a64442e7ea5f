namespace Lanverex.Application.Abstractions;

/// <summary>
/// Read Active to tell a demo deployment from a live one.
/// </summary>
public interface IPublicDemo
{
	/// <summary>True on a demo deployment.</summary>
	bool Active { get; }
}
