/*
 * Enums for network reach, terminal approval state and payment terminal mode, each starting at 0.
 */
namespace Lanverex.Contracts;

public enum NetworkKind
{
    ThisDevice = 0,
    Local = 1,
    Vpn = 2,
    Internet = 3,
}

public enum TerminalState
{
    Pending = 0,
    Approved = 1,
    Revoked = 2,
}

public enum PaymentTerminalMode
{
    None = 0,
    Simulated = 1,
}
