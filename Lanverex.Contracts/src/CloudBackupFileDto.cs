namespace Lanverex.Contracts;

/// <summary>Un archivo de la nube (nombre + tamaño en bytes).</summary>
public sealed record CloudBackupFileDto(string Name, long Size);
