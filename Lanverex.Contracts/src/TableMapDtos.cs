/*
 * Records describing zones and tables for a table map.
 */
namespace Lanverex.Contracts;

public sealed record ZoneDto(Guid Id, string Name, int SortOrder, bool IsActive);

public sealed record SaveZoneRequest(string Name, int SortOrder, bool IsActive);

/// <summary>
/// Links a table to its zone through ZoneId; WaiterId and Waiter default to null when omitted.
/// </summary>
public sealed record TableDto(
    Guid Id,
    Guid ZoneId,
    string Name,
    int Seats,
    TableShapeKind Shape,
    decimal X,
    decimal Y,
    decimal Width,
    decimal Height,
    bool IsActive,
    Guid? WaiterId = null,
    string? Waiter = null);
