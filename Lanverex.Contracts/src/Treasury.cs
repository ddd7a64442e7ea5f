/*
 * Declares treasury movement kinds and records, a card settlement summary and withholding voucher
 * types. It also declares an asynchronous client that lists vouchers for a date range and fetches
 * a voucher PDF or a file for a range.
 */
namespace Lanverex.Contracts;

public enum TreasuryKindDto
{
    LiabilityPayment = 1,
    RetentionSuffered = 2,
    CardSettlement = 3,
}

/// <summary>
/// LiabilityKind and RetentionType are nullable, so one record shape covers movements that carry
/// either, both or neither.
/// </summary>
public sealed record TreasuryMovementDto(
    Guid Id, string Number, DateTimeOffset Date, TreasuryKindDto Kind,
    decimal Amount, LiabilityKind? LiabilityKind, RetentionType? RetentionType,
    string? Reference, string? Description);

public sealed record CardSettlementSummary(DateTimeOffset Date, string Reference);

public enum WithholdingVoucherType
{
    Vat = 1,
    IncomeTax = 2,
}

public interface IWithholdingClient
{
    Task<IReadOnlyList<WithholdingVoucherDto>> GetWithholdingVouchersAsync(WithholdingVoucherType kind, DateOnly from, DateOnly to, CancellationToken ct = default);
    Task<GeneratedFileDto> GetWithholdingVoucherPdfAsync(Guid id, CancellationToken ct = default);
    Task<GeneratedFileDto> GetWithholdingFileAsync(WithholdingVoucherType kind, DateOnly from, DateOnly to, CancellationToken ct = default);
}
