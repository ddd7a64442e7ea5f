using System;
using System.Collections.Generic;

namespace Lanverex.Licensing;

/// <summary>
/// Optional members default to null and must stay after the required ones, so new fields belong at
/// the end to keep existing positional calls compiling.
/// </summary>
public sealed record SyncCall(Guid InstallationId, string Fingerprint, string AppVersion,
                              string? CurrentToken, int ActiveTerminals,
                              DateTime? LastBackupUtc, string? LastBackupStatus,
                              string? DbPasswordEscrow = null,
                              HealthReport? Health = null,
                              string? BinaryHash = null);

/// <summary>
/// Reporte operacional que el cliente envía junto con la sincronización:
/// errores recientes, estado del backup local, último restore test y alertas.
/// </summary>
public sealed record HealthReport(
    int ErrorsLast24h,
    IReadOnlyList<ErrorSample> LastErrors,
    DateTime? LocalBackupUtc,
    DateTime? RestoreTestUtc,
    bool? RestoreTestOk,
    IReadOnlyList<HealthAlert> Alerts);

/// <summary>
/// Record equality compares these fields by value.
/// </summary>
public sealed record ErrorSample(DateTime OccurredUtc, string Source, string Message);
public sealed record HealthAlert(string Code, string Message, DateTime SinceUtc);

/// <summary>
/// Either contact may be null when the reply omits it.
/// </summary>
public sealed record SyncResponse(string Token, Guid? BrandPackageId, int? BrandPackageVersion,
                                   string? Message,
                                   // Datos de contacto de soporte técnico y del fabricante del equipo.
                                   SupportContact? Support = null,
                                   SupportContact? Manufacturer = null);
