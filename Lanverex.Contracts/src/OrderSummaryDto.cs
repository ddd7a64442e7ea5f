namespace Lanverex.Contracts;

// Resumen de pedido para el panel de pedidos en curso.
public sealed record OrderSummaryDto(
    Guid Id,
    OrderKind Kind,
    int DailyNumber,
    string Label,            // "Mesa A2" o "Llevar M3"
    int Guests,
    string Waiter,
    DateTime OpenedUtc,
    OrderState Status,
    decimal Total,
    int ReadyItems);
