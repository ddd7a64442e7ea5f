/*
 * Carries the terminal, platform and device identifiers for a logout.
 */
namespace Lanverex.Contracts;

public sealed record LogoutRequest(string Terminal, string Platform, string DeviceId);
