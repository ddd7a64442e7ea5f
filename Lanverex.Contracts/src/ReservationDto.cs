/*
 * Records for a reservation as returned, with optional linked sales, and the fields sent to save
 * one.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Sales defaults to null when omitted, so readers must treat null as no sales list.
/// </summary>
public sealed record ReservationDto(
    Guid Id,
    string Name,
    string Phone,
    int Guests,
    DateTime StartUtc,
    Guid? TableId,
    string Table,
    string? Notes,
    int Status,
    IReadOnlyList<ReservationSaleDto>? Sales = null);

/// <summary>Venta del TPV anclada a una reservación.</summary>
public sealed record ReservationSaleDto(Guid Id, string Number, decimal Total);

/// <summary>
/// Unlike ReservationDto, there is no Id or Status, and Phone may be null.
/// </summary>
public sealed record SaveReservationRequest(
    string Name,
    string? Phone,
    int Guests,
    DateTime StartUtc,
    Guid? TableId,
    string? Notes);
