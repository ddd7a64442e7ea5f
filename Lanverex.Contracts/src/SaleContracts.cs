using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>Fila resumida del listado de ventas / retornos.</summary>
public sealed record SaleSummaryDto(
    Guid Id,
    SaleType Type,
    string Number,
    DateTime IssuedUtc,
    string Cashier,
    string? CustomerName,
    decimal Total,
    bool IsInternal,
    // Campos opcionales para los filtros/listado del Historial:
    decimal Returned = 0,            // acumulado devuelto (solo ventas)
    string? OriginalNumber = null,   // para retornos: venta de origen
    string? CustomerDocument = null,
    string? Register = null,         // caja
    // Documento electronico emitido sobre esta venta/retorno (null si no aplica).
    EDocKind? ElectronicKind = null,
    string? ElectronicNumber = null,
    EDocStatus? ElectronicStatus = null);

/// <summary>Una línea a devolver: línea de la venta + cantidad + series (si aplica).</summary>
public sealed record ReturnLineInput(
    int LineNo,
    decimal Quantity,
    IReadOnlyList<string>? Serials = null);

/// <summary>Solicitud de devolución parcial sobre una venta ya emitida.</summary>
public sealed record ReturnRequest(
    Guid OriginalSaleId,
    string Reason,
    IReadOnlyList<ReturnLineInput> Lines,
    PayMethod RefundMethod,
    Guid? AuthorizationId = null,
    Guid? RegisterId = null);

/// <summary>Solicitud de apertura de gaveta (con motivo, y autorización si lo exige el permiso).</summary>
public sealed record OpenDrawerRequest(string Reason, Guid? AuthorizationId = null);
