using System;

namespace Lanverex.Contracts;

/// <summary>
/// Payload JSON para alta/edición de un concepto recurrente.
/// `Id = null` indica alta.
/// </summary>
public sealed record RecurringItemRequest(
    Guid? Id,
    RecurringType Kind,
    string Description,
    decimal AmountPerPeriod,
    decimal? LoanTotal,
    bool IsActive);
