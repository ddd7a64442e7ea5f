namespace Lanverex.Contracts;

using System.Text.Json.Serialization;

/// <summary>Comprobación previa a eliminar un registro.</summary>
public sealed record DeletionCheckDto(
    [property: JsonPropertyName("kind")] MasterKind Kind,
    [property: JsonPropertyName("id")]   Guid Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("canDelete")]     bool CanDelete,
    [property: JsonPropertyName("keepsHistory")]  bool KeepsHistory,
    [property: JsonPropertyName("blockers")]      IReadOnlyList<string> Blockers,
    [property: JsonPropertyName("productCount")]  int ProductCount = 0);

/// <summary>Resultado de aplicar la eliminación.</summary>
public sealed record DeletionResultDto(
    [property: JsonPropertyName("hidden")]  bool Hidden,
    [property: JsonPropertyName("message")] string Message);

/// <summary>Registro de la papelera de borrados.</summary>
public sealed record DeletedRecordDto(
    [property: JsonPropertyName("id")]     Guid Id,
    [property: JsonPropertyName("code")]   string Code,
    [property: JsonPropertyName("name")]   string Name,
    [property: JsonPropertyName("deletedUtc")] DateTime DeletedUtc,
    [property: JsonPropertyName("deletedBy")]  string DeletedBy);
