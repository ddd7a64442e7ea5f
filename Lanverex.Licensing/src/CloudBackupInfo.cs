using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverex.Licensing;

/// <summary>
/// Información pública de un archivo de backup almacenado en la nube.
/// </summary>
public sealed record CloudBackupInfo(
    Guid Id,
    string FileName,
    long SizeBytes,
    DateTime CreatedUtc,
    Guid InstallationId,
    string MachineName);
