using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Un conteo físico de inventario de un almacén, con su contador, resultado y
/// si la diferencia exige autorización.
/// </summary>
/// <param name="NeedsAuthorization">Indica que la diferencia debe autorizarse antes de aplicar el conteo.</param>
public sealed record CountDto(
    Guid Id,
    string Number,
    Guid WarehouseId,
    string Warehouse,
    string Scope,
    DateTime OpenedUtc,
    string OpenedBy,
    CountState Status,
    string? AdjustmentNumber,
    int Counted,
    int Total,
    decimal DifferenceValue,
    IReadOnlyList<CountLineDto> Lines,
    bool NeedsAuthorization = false);

/// <summary>
/// Solicitud de aplicar un conteo: acompaña la autorización
/// cuando la diferencia lo exige.
/// </summary>
public sealed record ApplyCountRequest(Guid? AuthorizationId = null);
