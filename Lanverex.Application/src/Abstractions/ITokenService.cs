/*
 * Contract that issues a token and its expiry for a user, role and terminal.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Abstractions;

public interface ITokenService
{
	(string Token, DateTime ExpiresAt) Issue( User user, Role role, string terminal,
	Guid? terminalId = null, bool remote = false );
}
