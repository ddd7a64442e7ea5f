namespace Lanverex.Contracts;

using System.Text.Json.Serialization;

/// <summary>Resultado de un reinicio de datos operativos.</summary>
public sealed record DataResetResultDto(
    [property: JsonPropertyName("groups")]    IReadOnlyList<DataResetGroup> Groups,
    [property: JsonPropertyName("deleted")]   IReadOnlyDictionary<string, long> Deleted,
    [property: JsonPropertyName("backupFile")] string BackupFile,
    [property: JsonPropertyName("completedUtc")] DateTime CompletedUtc);
