namespace Lanverex.Contracts;

/// <summary>
/// One row of the cuentas-por-pagar aging: a supplier with the outstanding
/// balance broken into current / 1-30 / 31-60 / 60+ days, the next due date
/// and the date of the last applied payment.
/// </summary>
public sealed record PayableRowDto(
    Guid SupplierId,
    string Name,
    string TaxId,
    string Phone,
    decimal Balance,
    decimal NotDue,
    decimal Days1To30,
    decimal Days31To60,
    decimal Over60,
    DateOnly? NextDueOn,
    DateTime? LastPaymentUtc);

/// <summary>
/// One movement of a supplier's account. <see cref="Document"/> is the
/// printable reference; for purchases the payable is shown under its source
/// invoice (<paramref name="InvoiceReference"/>).
/// </summary>
public sealed record SupplierEntryDto(
    DateTime OccurredUtc,
    SupplierEntryType Type,
    string Document,
    string InvoiceReference,
    decimal Amount,
    decimal Balance,
    DateOnly? DueOn,
    EntrySource Source = EntrySource.Purchase,
    Guid? DocumentId = null,
    bool Voided = false);

/// <summary>
/// A supplier's account: credit terms, total payable, the part past due
/// and the chronological entries forming the estado de cuenta.
/// </summary>
public sealed record SupplierAccountDto(
    Guid SupplierId,
    string Name,
    string TaxId,
    int CreditDays,
    decimal Balance,
    decimal Overdue,
    IReadOnlyList<SupplierEntryDto> Entries);
