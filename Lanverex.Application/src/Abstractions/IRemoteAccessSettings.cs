/*
 * Exposes two read-only flags, Enabled and AllowPos, for remote access.
 */
namespace Lanverex.Application.Abstractions;

public interface IRemoteAccessSettings
{
	bool Enabled { get; }
	bool AllowPos { get; }
}
