namespace Lanverex.Server.Licensing;

/// <summary>Reporte de la caja sobre una actualización (descarga, instalación o fallo).</summary>
public sealed record UpdateEventDto(string? Version, string Event, string? FromVersion, string? Error, DateTime OccurredUtc);
