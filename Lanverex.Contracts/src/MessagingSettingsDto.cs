namespace Lanverex.Contracts;

/// <summary>
/// Cloud-owned messaging settings shown to the administrator.
/// Credentials are write-only: the cloud exposes presence flags, never
/// the secret values. Dispatch flags live here too so every store
/// consumes them immediately, without waiting for a license refresh.
/// </summary>
public sealed record MessagingSettingsDto(
    string SmtpHost,
    int SmtpPort,
    bool SmtpUseSsl,
    string SmtpUser,
    bool HasSmtpPassword,
    string SmtpFromAddress,
    string SmtpFromName,
    string WhatsAppPhoneNumberId,
    bool HasWhatsAppToken,
    string WhatsAppTemplate,
    string WhatsAppLanguage,
    string DefaultCountryCode,
    bool EmailEnabled,
    bool WhatsAppEnabled);
