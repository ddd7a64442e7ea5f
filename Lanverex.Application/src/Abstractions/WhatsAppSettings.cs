namespace Lanverex.Application.Abstractions;

/// <summary>Ajustes de WhatsApp editables por UI (app_setting category='whatsapp').</summary>
public sealed record WhatsAppSettings(
    string PhoneNumberId, string Token, string Template, string Language);
