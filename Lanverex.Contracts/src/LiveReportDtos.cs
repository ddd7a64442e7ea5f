namespace Lanverex.Contracts;

/// <summary>Venta reciente del feed en vivo.</summary>
public sealed record RecentSaleDto(DateTime IssuedUtc, string Number, string? Cashier, decimal Total, bool IsReturn);

/// <summary>Snapshot del dashboard «sales now»: totales + desglose para las tarjetas.</summary>
public sealed record LiveDashboardDto(
    DateTime GeneratedUtc, decimal Sales, int Tickets, decimal AverageTicket, decimal Returns,
    decimal SalesYesterday, int TicketsYesterday,
    decimal Tips, int OpenRegisters,
    IReadOnlyList<SalesReportRow> ByHour, IReadOnlyList<SalesReportRow> TopProducts,
    IReadOnlyList<SalesReportRow> ByPayment, IReadOnlyList<RecentSaleDto> Recent);

/// <summary>Venta del día por sucursal (vista corporativa en vivo).</summary>
public sealed record BranchTodayDto(
    Guid BranchId, string Name, decimal Sales, int Tickets, decimal AverageTicket, decimal Returns,
    decimal SalesYesterday, int OpenRegisters);
