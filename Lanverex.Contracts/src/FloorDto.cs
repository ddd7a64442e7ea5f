namespace Lanverex.Contracts;

/// <summary>Read model for the floor page — owns its own six-section shape.</summary>
public sealed record FloorDto(
    IReadOnlyList<ZoneDto> Zones,
    IReadOnlyList<FloorTableDto> Tables,
    IReadOnlyList<OrderSummaryDto> Tabs,
    IReadOnlyList<ReservationDto> UpcomingReservations,
    DateTime ServerUtc,
    IReadOnlyList<DeliverySummaryDto>? Deliveries = null);
