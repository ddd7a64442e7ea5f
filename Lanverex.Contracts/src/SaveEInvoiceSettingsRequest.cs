/*
 * Positional record holding e-invoice settings to save: provider, environment, username, secret,
 * key, endpoint and email flags.
 */
namespace Lanverex.Contracts;

/// <summary>
/// Callers may omit the last two arguments; they default to false and EEmailSender.Provider.
/// </summary>
public sealed record SaveEInvoiceSettingsRequest(
    EProvider                Provider,
    EEnvironment             Environment,
    string                   Username,
    string                   Secret,
    string                   ProviderKey,
    string                   Endpoint,
    bool                     AutoEmail,
    bool                     OnlyElectronic = false,
    EEmailSender             EmailSender    = EEmailSender.Provider);
