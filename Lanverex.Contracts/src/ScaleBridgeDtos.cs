/*
 * Immutable records for scale tickets: each ticket holds header data, a state and a read-only list
 * of line records.
 */
namespace Lanverex.Contracts;

/// <summary>
/// ByUnit defaults to false when a caller omits it.
/// </summary>
public sealed record ScaleTicketLineDto(
    string Plu,
    Guid? ProductId,
    string? ProductName,
    decimal WeightKg,
    decimal UnitPrice,
    decimal Amount,
    bool ByUnit = false);

public sealed record ScaleTicketDto(
    Guid Id,
    Guid ScaleId,
    string ScaleName,
    string Number,
    DateTime SaleUtc,
    decimal Total,
    ScaleTicketState State,
    IReadOnlyList<ScaleTicketLineDto> Lines,
    string? Warnings,
    string? SaleNumber,
    DateTime ReceivedUtc);

/// <summary>
/// Either key may be null; the record itself requires neither.
/// </summary>
public sealed record LoadScaleTicketRequest(Guid? TicketId, string? Number);
