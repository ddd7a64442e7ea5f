namespace Lanverex.Contracts;

/// <summary>
/// One serial as it exists now: where it is, from which receipt, and, if it went out, on which sale to whom and whether
/// it is still under warranty today. Never persisted; computed from the ledger and the sales.
/// </summary>
public sealed record SerialDto(Guid Id, Guid ProductId, string Code, string Name, string Serial, SerialState Status,
  string Warehouse, string SourceDocument, string SaleNumber, string Customer, DateTime? SoldUtc, DateOnly? WarrantyUntil,
  bool UnderWarranty);

/// <summary>
/// One event in a trace, in the language of the person reading it. Some events carry a number and the balance it left;
/// most carry none, because a warranty return is not a quantity. Forcing them into one line would be wrong, so the view
/// decides what to say, and says less when it has less.
/// ``OccurredUtc`` is a fact kept in UTC; the caller renders it in the user's zone.
/// </summary>
public sealed record TraceEventDto(DateTime OccurredUtc, StockMovementKind? Kind, string Title, string Document,
  string Warehouse, string Detail, string User, decimal? Quantity = null, decimal? Balance = null);

/// <summary>
/// The trace of one serial, in the serial's language: what it is now and the events that touched
/// it. Unlike the lot trace, it also carries Notes, which are lines for the reader kept apart from
/// the events.
/// </summary>
public sealed record SerialHistoryDto(SerialDto Serial, IReadOnlyList<TraceEventDto> Events, int HiddenEvents,
  IReadOnlyList<string> Notes);

/// <summary>
/// The trace of one lot. The same truth in the lot's language: what the lot is, and every event that touched it,
/// newest first.
/// </summary>
public sealed record LotHistoryDto(LotDto Lot, IReadOnlyList<TraceEventDto> Events, int HiddenEvents);
