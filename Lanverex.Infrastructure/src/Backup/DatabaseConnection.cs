namespace Lanverex.Infrastructure.Backup;

/// <summary>
/// Cadena de conexión de la base de datos de la aplicación.
/// </summary>
public sealed record DatabaseConnection(string ConnectionString);
