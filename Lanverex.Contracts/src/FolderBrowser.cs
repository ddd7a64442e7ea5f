namespace Lanverex.Contracts;

// Explorador del sistema (maint.3 dec.55): las ubicaciones de Copia de seguridad se eligen
// con un diálogo de carpetas real, no tecleando la ruta.

public sealed record FolderEntryDto(
    string Name,
    string Path,
    bool Removable = false,
    long? FreeBytes = null);

/// <summary>
/// Record equality compares the Folders list by reference, so listings holding equal entries can
/// still compare unequal.
/// </summary>
public sealed record FolderListingDto(
    string Path,
    string? Parent,
    IReadOnlyList<FolderEntryDto> Folders);

// Crea una carpeta dentro de la que se está explorando (paso técnico del diálogo).
public sealed record CreateFolderRequest(string Parent, string Name);
