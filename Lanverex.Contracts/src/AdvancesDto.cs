using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Aplicación de una entrega a un documento.
/// </summary>
public sealed record AdvanceUseDto(
    DateTime OccurredUtc, string Description, string Document, decimal Amount);

/// <summary>
/// Entrega a cuenta de un cliente o proveedor, con su saldo y sus aplicaciones.
/// </summary>
public sealed record AdvanceDto(
    Guid Id, string Number,
    AdvancePartyKind Party, Guid PartyId, string PartyName, string PartyDocument,
    DateTime OccurredUtc,
    decimal Amount, decimal Applied, decimal Balance,
    PayMethod Method, string MethodName, string? Reference,
    string? Note, string? UserName,
    IReadOnlyList<AdvanceUseDto> Uses);

/// <summary>
/// Saldo agregado por cliente o proveedor.
/// </summary>
public sealed record AdvanceBalanceDto(
    AdvancePartyKind Party, Guid PartyId, string PartyName, string? PartyDocument,
    decimal Advanced, decimal Applied, decimal Balance, DateTime LastUtc);
