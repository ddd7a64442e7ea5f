namespace Lanverex.Contracts;

/// <summary>Solicitud de acceso/rectificación/supresión de datos.</summary>
public record DataRequestDto(
    Guid Id,
    string RequestType,
    string DataSubject,
    string? Email,
    string? Phone,
    string Description,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ResolvedAt,
    string? ResolutionNote);

/// <summary>Resolver una solicitud (cambiar estado y dejar trazabilidad).</summary>
public record AnswerDataRequestRequest(string? ResolutionNote);
