namespace Lanverex.Contracts;

// Transferencia de stock entre dos bodegas; Status indica su estado (en tránsito, recibida o rechazada).
// FromWarehouseId/ToWarehouseId identifican las bodegas; From/To su “Código - Nombre” al enviar
// (denormalizado para mostrarlo sin más consultas). SentById es el vendedor que envía.
// RejectReason/RejectedBy/RejectedUtc se llenan al rechazar. Resends cuenta los reenvíos.
// FromBranchId/ToBranchId identifican la sucursal de cada bodega.
// ReturnReason justifica una devolución.
public sealed record TransferLineDto(int LineNo, Guid ProductId, string Code, string Name,
                                     decimal Quantity, decimal UnitCost, string Lot, string Serials);
/// <summary>
/// Parameters after Lines are optional, so add new members at the end to keep positional calls
/// compiling. Omitted values are Guid.Empty for SentById, 0 for Resends, and null otherwise. Record
/// equality compares Lines by reference, not by content.
/// </summary>
public sealed record TransferDto(Guid Id, string Number, Guid FromWarehouseId, string From, Guid ToWarehouseId, string To,
                                 DateTime SentUtc, string SentBy, DateTime? ReceivedUtc, string? ReceivedBy,
                                 TransferState Status, string Notes, IReadOnlyList<TransferLineDto> Lines,
                                 Guid SentById, string? RejectReason = null, string? RejectedBy = null, DateTime? RejectedUtc = null,
                                 int Resends = 0, Guid? FromBranchId = null, Guid? ToBranchId = null, string? SentSeller = null, string? ReceivedSeller = null,
                                 string? ReturnReason = null);
/// <summary>
/// A non-nullable Reason is only a compile-time annotation, so a deserialized request can still
/// carry null.
/// </summary>
public sealed record RejectTransferRequest(string Reason);
