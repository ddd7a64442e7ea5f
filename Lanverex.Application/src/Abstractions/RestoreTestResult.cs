namespace Lanverex.Application.Abstractions;

/// <summary>Result of <see cref="IRestoreTestService.TestAsync"/> for the settings UI.</summary>
public sealed record RestoreTestResult(
    bool Success,
    string File,
    int Tables,
    long Sales,
    long Products,
    string LastMigration,
    TimeSpan Duration,
    string? Error
);
