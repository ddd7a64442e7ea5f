using System;
namespace Lanverex.Contracts;

/// <summary>
/// A device that has tried to log in.
/// </summary>
public sealed record TerminalDto(
    Guid Id, string Name, string Platform, TerminalState State,
    DateTime RegisteredUtc, DateTime LastSeenUtc, string? LastUser,
    string? DecidedBy, DateTime? DecidedUtc, bool IsCurrent,
    Guid? RegisterId = null, string? RegisterName = null, string? BranchName = null,
    string? WarehouseName = null, bool OrderTaker = false);
