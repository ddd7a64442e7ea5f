#nullable enable
using System;

namespace Lanverex.Contracts;

/// <summary>Guarda la configuración de envío del negocio.</summary>
public sealed record SaveMessagingSettingsRequest(
    string? SmtpHost, int SmtpPort, bool SmtpUseSsl, string? SmtpUser, string? SmtpPassword,
    string? SmtpFromAddress, string? SmtpFromName,
    string? WhatsAppPhoneNumberId, string? WhatsAppToken, string? WhatsAppTemplate, string? WhatsAppLanguage,
    string? DefaultCountryCode);

/// <summary>Destinos opcionales para enviar un documento.</summary>
public sealed record SendDocumentRequest(string? Email, string? Phone);

/// <summary>Resultado del envío: qué canales pudieron entregarse y un mensaje legible.</summary>
public sealed record SendResultDto(bool EmailSent, bool WhatsAppSent, string? Message);

/// <summary>Qué canales están disponibles.</summary>
public sealed record MessagingChannelsDto(bool EmailEnabled, bool WhatsAppEnabled);

/// <summary>Alerta de estado con su código, mensaje y desde cuándo está activa.</summary>
public sealed record HealthAlertDto(string Code, string Message, DateTime SinceUtc, bool Notified);
