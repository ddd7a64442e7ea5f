namespace Lanverex.Contracts;

/// <summary>Una advertencia de salud del sistema (módulo, severidad y detalle).</summary>
public sealed record HealthAlertDto(string Area, string Severity, string Message);
