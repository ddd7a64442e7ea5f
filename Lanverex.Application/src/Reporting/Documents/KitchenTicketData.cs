using System;
using System.Collections.Generic;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// The order header for one kitchen or bar ticket. Both times are DateTime, which stores no offset,
/// and PromisedLocal and Round may be null.
/// </summary>
public sealed record KitchenTicketData(string Station, string Table, string Zone, string Waiter, int OrderNumber,
    int Guests, DateTime TimeLocal, bool Void, string Banner, bool Takeaway, DateTime? PromisedLocal, int? Round,
    string Notes, IReadOnlyList<KitchenTicketLine> Lines);

/// <summary>
///     One line on the kitchen or bar board.
/// </summary>
public sealed record KitchenTicketLine(decimal Quantity, string Product, string Modifiers, string Note, string Course,
    bool CourseStart, string VoidReason);

/// <summary>
///     One ticket as the printer renders it.
/// </summary>
public sealed record KitchenTicketPrint(KitchenTicketData Data, bool Reprint, Lanverex.Contracts.DocumentFrame Frame);
