using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Una estación de cocina (barra, freidora, caliente, frío, pizzas…): a qué impresora
/// le llega cada comanda.
/// </summary>
public sealed record StationDto(
    Guid Id,
    string Name,
    string? Printer,
    string? BackupPrinter,
    int PaperWidthMm,
    bool IsActive,
    int SortOrder);

/// <summary>
/// Same fields as StationDto minus Id, so a field added to one record needs adding to the other.
/// </summary>
public sealed record SaveStationRequest(
    string Name, string? Printer, string? BackupPrinter, int PaperWidthMm,
    bool IsActive, int SortOrder);

// ─── Por categoría ──────────────────────────────────────────────
//
// «Todas las pizzas → cocina caliente». A esto se llega por la categoría,
// no por producto a producto, así que es la pantalla natural.
// «Ocultar en KDS» y «No imprimir» viven aquí y no en la categoría.

/// <summary>Una categoría y a qué estación va (null = usa la estación por defecto).</summary>
public sealed record CategoryStationDto(
    Guid CategoryId, string Name, Guid? StationId, int Products,
    bool HiddenFromKitchen = false, bool NoPrint = false);

/// <summary>
/// Input form of CategoryStationDto without Name and Products; a null StationId means the default
/// station, and callers that omit the two flags send false for both.
/// </summary>
public sealed record CategoryStationInput(
    Guid CategoryId, Guid? StationId,
    bool HiddenFromKitchen = false, bool NoPrint = false);

// ─── Por producto ───────────────────────────────────────────────

public sealed record SaveProductKitchenRequest(
    Guid? StationId,
    CourseKind Course,
    IReadOnlyList<Guid> ModifierGroupIds,
    int? PrepMinutes = null);
