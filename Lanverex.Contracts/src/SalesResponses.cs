/*
 * Immutable result records for sales lookups: a next document number, a formatted tax with its
 * municipal share, and municipality matches.
 */
namespace Lanverex.Contracts;

public record NextNumberResult(Guid DocumentTypeId, string DocumentTypeAbbr, string NextNumber);

public record TaxResult(
    Guid DocumentTypeId,
    string DocumentTypeAbbr,
    string FormattedTax,
    decimal TaxAmount,
    decimal MunicipalTax,
    string MunicipalityCode);

public record MunicipalityMatchDto(Guid Id, string Code, string Name);
