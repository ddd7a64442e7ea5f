namespace Lanverex.Contracts;

/// <summary>Un movimiento de la cuenta por cobrar de un cliente.</summary>
public sealed record AccountEntryDto(
    DateTime OccurredUtc,
    AccountEntryType Type,
    string Document,
    decimal Amount,
    decimal Balance,
    DateOnly? DueOn,
    EntrySource Source = EntrySource.Sale,
    Guid? DocumentId = null,
    bool Voided = false);
