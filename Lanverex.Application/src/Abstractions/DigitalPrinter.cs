/*
 * Immutable records that carry data for digital printing: the credentials and issuer identity
 * going in, the document with its currency, rate, amount and sequence values, and the outcome
 * coming back. They hold values only and have no behaviour of their own.
 */
using Lanverex.Contracts;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Abstractions;

public sealed record DigitalPrinterCredentials(
    FiscalEnvironment Environment,
    string Username,
    string Secret,
    string? Endpoint,
    string? Series);

public sealed record DigitalIssuer(
    string TaxId,
    string Name,
    string Address,
    string? Phone,
    string? Email);

public sealed record DigitalDocumentData(
    FiscalDocumentDto Document,
    DigitalIssuer Issuer,
    System.DateTime IssuedLocal,
    string InternalNumber,
    string LegalCurrency,
    string ReferenceCurrency,
    decimal? OfficialRate,
    decimal IgtfAmount,
    long Sequence);

/// <summary>
/// Only Outcome must be given; every other field defaults to null, so a result can be built from
/// the outcome alone.
/// </summary>
public sealed record DigitalPrintResult(
    DigitalOutcome Outcome,
    string? DocumentNumber = null,
    string? ControlNumber = null,
    string? Url = null,
    string? ProviderReference = null,
    string? Message = null);
