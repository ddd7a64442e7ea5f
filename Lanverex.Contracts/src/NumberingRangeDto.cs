namespace Lanverex.Contracts;

/// <summary>
/// Unidad principal de la vista de Rangos de Numeración. Una fila = un rango en resolución.
/// Los contadores (<see cref="Next"/>/<see cref="Remaining"/>) son de SOLO LECTURA: se
/// calculan por configuración (compartido) y en vivo por estación con PrepoID.
/// </summary>
public sealed record NumberingRangeDto(
    Guid Id,
    EDocKind Kind,
    string Prefix,
    long From,
    long To,
    long Next,
    long Remaining,
    string ResolutionNumber,
    DateOnly ResolutionDate,
    DateOnly ValidFrom,
    DateOnly ValidTo,
    string TechnicalKey,
    Guid? RegisterId,
    string Register,
    bool IsActive,
    bool IsUsable,
    string Warning,
    // Sucursal a la que pertenece el rango. Decide si el punto de emisión de la venta usa
    // el rango compartido (null) o uno propio de su sucursal. null en catálogos de un
    // único emisor (standalone), donde la sucursal no se opera.
    Guid? BranchId = null,
    string? Branch = null);

/// <summary>Creación/edición de un rango (POST/PUT). El id y los contadores viajan en la ruta/aparte.</summary>
public sealed record SaveNumberingRangeRequest(
    EDocKind Kind,
    string Prefix,
    long From,
    long To,
    string ResolutionNumber,
    DateOnly ResolutionDate,
    DateOnly ValidFrom,
    DateOnly ValidTo,
    string TechnicalKey,
    Guid? RegisterId,
    bool IsActive,
    // Opcional: solo se aplica al CREAR el rango en la API (siembra la secuencia por rango en
    // el siguiente consecutivo). Omitido → siembra en From. En edición se ignora: la
    // secuencia se corrige con el saneo desde PrePos.
    long? Next = null,
    // Opcional: sucursal del rango. Solo cuenta con la gate SUCRSEDOCCO_351 en el servidor
    // (Connect); de lo contrario el campo se descarta y el rango queda en el nivel compartido.
    Guid? BranchId = null);
