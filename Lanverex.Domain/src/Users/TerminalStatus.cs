/*
 * Named approval states for a terminal; Pending is 0, so an unset value reads as Pending.
 */
namespace Lanverex.Domain.Users;

public enum TerminalStatus
{
    Pending = 0,
    Approved = 1,
    Revoked = 2
}
