namespace Lanverex.Contracts;

/// <summary>Estado de cuenta de un cliente: crédito, saldo y movimientos.</summary>
public sealed record CustomerAccountDto(
    Guid CustomerId,
    string Name,
    string? Document,
    decimal CreditLimit,
    decimal Balance,
    decimal Available,
    decimal Overdue,
    IReadOnlyList<AccountEntryDto> Entries,
    Guid? PriceListId = null,
    bool UnlimitedCredit = false);
