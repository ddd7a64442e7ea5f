namespace Lanverex.Contracts;

/// <summary>Resultado de la última prueba de restauración.</summary>
public sealed record RestoreTestDto(
    DateTime TestedUtc,
    bool Success,
    string? File,
    int Tables,
    long Sales,
    long Products,
    string? LastMigration,
    double Seconds,
    string? Error);

/// <summary>Un error registrado del sistema.</summary>
public sealed record ErrorSampleDto(DateTime OccurredUtc, string Source, string Message);

/// <summary>Estado del cifrado de datos sensibles.</summary>
public sealed record DatabaseEncryptionDto(
    int EncryptedColumns,
    IReadOnlyList<string> Columns,
    string Message);

/// <summary>Resumen de salud del sistema.</summary>
/// <param name="Encryption">Estado del cifrado de datos sensibles.</param>
public sealed record SystemHealthDto(
    IReadOnlyList<HealthAlertDto> Alerts,
    DateTime? LastLocalBackupUtc,
    DateTime? LastCloudBackupUtc,
    string CloudStatus,
    bool CloudConfigured,
    RestoreTestDto? LastRestoreTest,
    int RestoreTestDays,
    int ErrorsLast24h,
    IReadOnlyList<ErrorSampleDto> LastErrors,
    DatabaseEncryptionDto? Encryption = null);
