namespace Lanverex.Licensing;

/// <summary>
/// Contacto de soporte técnico a mostrar al cliente final dentro de la aplicación.
/// </summary>
public sealed record SupportContact(
    string Name,
    bool IsDistributor,
    string ContactName,
    string Phone,
    string WhatsApp,
    string Email,
    string Website,
    string Hours,
    string? LegalName = null,
    string? TaxId = null,
    string? Address = null,
    string? City = null,
    string? LogoVersion = null);
