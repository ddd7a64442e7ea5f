namespace Lanverex.Contracts;

using System;
using System.Collections.Generic;

// Metas de vendedor y el listado 1.7.1 "Vendedores vs Metas".

/// <summary>
/// Una fila del listado de vendedores contra su meta del mes (reporte 1.7.1). Percent
/// queda vacío cuando no hay meta; Missing puede ser negativo.
/// </summary>
public sealed record SellerProgressRow(
    Guid SellerId,
    string Code,
    string Name,
    bool IsActive,
    decimal Goal,
    int Sales,
    int Returns,
    decimal Returned,
    decimal Net,
    decimal AverageTicket,
    decimal? Percent,
    decimal Missing,
    decimal Projection);

/// <summary>
/// El listado completo del mes: una fila por vendedor, más la ventana
/// que lo acota (mes y días transcurridos) y los totales del pie.
/// </summary>
public sealed record SellerGoalsDto(
    int Year,
    int Month,
    int DaysElapsed,
    int DaysInMonth,
    IReadOnlyList<SellerProgressRow> Rows,
    decimal TotalGoal,
    decimal TotalNet,
    decimal WithoutSeller);

/// <summary>Una meta a guardar: el monto para un vendedor.</summary>
public sealed record SellerGoalInput(Guid SellerId, decimal Amount);

/// <summary>Las metas del mes que se guardan en lote.</summary>
public sealed record SaveSellerGoalsRequest(int Year, int Month, IReadOnlyList<SellerGoalInput> Goals);
