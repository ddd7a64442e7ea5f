namespace Lanverex.Contracts;

/// <summary>Save (create or update) a restaurant table.</summary>
public sealed record SaveTableRequest(
    Guid ZoneId,
    string Name,
    int Seats,
    TableShapeKind Shape,
    bool IsActive,
    Guid? WaiterId = null);

/// <summary>Bulk-create N tables with a "Prefix N" naming pattern.</summary>
public sealed record BulkTablesRequest(
    Guid ZoneId,
    string Prefix,
    int Start,
    int Count,
    int Seats,
    TableShapeKind Shape,
    Guid? WaiterId = null);

/// <summary>Move a table on the floor canvas.</summary>
public sealed record MoveTableRequest(decimal X, decimal Y, decimal Width, decimal Height);
