using System.Collections.Generic;
namespace Lanverex.Contracts;

/// <summary>
/// Snapshot of the terminal directory.
/// </summary>
public sealed record TerminalsDto(
    bool RequireApproval, IReadOnlyList<TerminalDto> Items,
    int AppInactivityMinutes = 0, int BrowserInactivityMinutes = 30,
    bool FixedRegisterPerDevice = true);
