/*
 * Immutable records that carry fiscal data: details of a party, a resolution with its validity
 * dates and From, To and Current values, credentials for a fiscal environment, and the result of a
 * fiscal operation.
 */
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Abstractions;

public sealed record FiscalPartyInfo(
    string Name,
    string? Email = null,
    string? Phone = null,
    string? Address = null,
    string? DepartmentCode = null,
    string? TownCode = null,
    string? Responsibilities = null,
    string? Regime = null,
    bool? IsCompany = null);

public sealed record FiscalResolution(
    string Prefix,
    string ResolutionNumber,
    DateOnly ValidFrom,
    DateOnly ValidTo,
    long From,
    long To,
    long Current,
    string TechnicalKey);

public sealed record FiscalCredentials(
    FiscalEnvironment Environment,
    string Username,
    string Secret,
    string? ProviderKey,
    string? Endpoint);

public sealed record FiscalResult(
    FiscalOutcome Outcome,
    string? Cufe = null,
    string? QrData = null,
    string? ProviderReference = null,
    IReadOnlyList<string>? Errors = null,
    string? Message = null)
{
    /// <summary>
    /// Joins Errors with newlines when the list has at least one entry; otherwise falls back to
    /// Message, or to an empty string when both are null. For example, Errors ["a","b"] yields
    /// "a\nb".
    /// </summary>
    public string ErrorText => Errors is { Count: > 0 } errors
        ? string.Join("\n", errors)
        : (Message ?? string.Empty);
}
