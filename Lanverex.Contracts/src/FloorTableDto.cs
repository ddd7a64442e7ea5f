namespace Lanverex.Contracts;

// Mesa del salón: plantilla espacial + estado visual de la mesa.
// Cuando la mesa está ocupada puede traer los datos de su pedido para
// dibujarla rica (nº, estado, camarero, importe).
public sealed record FloorTableDto(
    Guid Id,
    Guid ZoneId,
    string Name,
    int Seats,
    TableShapeKind Shape,
    decimal X,
    decimal Y,
    decimal Width,
    decimal Height,
    TableStatus State,
    Guid? OrderId,
    int? OrderNumber,
    int? Guests,
    string? Waiter,
    DateTime? OpenedUtc,
    decimal Total,
    int ReadyItems,
    int HeldItems,
    string? JoinedWith,                  // "Mesa C" si está unida
    string? ReservationName,             // nombre de la reserva prevista
    DateTime? ReservationUtc,            // hora de la reserva prevista
    Guid? WaiterId = null,               // camarero del pedido
    Guid? AssignedWaiterId = null);      // camarero reservado/asignado
