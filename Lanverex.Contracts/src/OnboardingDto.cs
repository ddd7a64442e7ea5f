/*
 * Positional record of counts, balance totals and flags; BackupConfigured defaults to false when a
 * caller omits it.
 */
namespace Lanverex.Contracts;

public sealed record OnboardingDto(
    bool BusinessComplete,
    int Products,
    int Sales,
    int Users,
    int Purchases,
    int PaymentLogos,
    decimal Receivables,
    decimal Payables,
    int OpenSessions,
    bool BackupConfigured = false);
