using System;

namespace Lanverex.Contracts;

/// <summary>
/// Filtros para el listado del monitor de Sesiones Z.
///
/// <para>
/// Todos los campos son opcionales. <c>From/To</c> acotan el rango de fechas
/// en <c>DateOnly</c>. <c>Take</c> limita el tamaño del resultado.
/// </para>
/// </summary>
public sealed record CashSessionsQuery(
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? RegisterId = null,
    bool? Open = null,
    bool OnlyDifferences = false,
    string? User = null,
    int Take = 300,
    Guid? BranchId = null);
