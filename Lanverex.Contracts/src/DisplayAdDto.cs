namespace Lanverex.Contracts;

/// <summary>Projection of a customer-display ad.</summary>
public sealed record DisplayAdDto(
    Guid Id,
    string Title,
    DisplayAdKind Kind,
    int DurationSeconds,
    int SortOrder,
    bool IsActive,
    Guid? BranchId,
    string BranchName,
    long SizeBytes,
    string Version);
