/*
 * Holds the email (SMTP) and WhatsApp sending settings and where owner alerts go. The two Enabled
 * flags are derived from stored fields, not saved separately. Update checks the port and the
 * sender address before assigning anything, and handles the protected secrets differently from the
 * other fields. UpdateOwnerAlerts checks the summary hour and that a destination exists before
 * storing the normalized values.
 */
namespace Lanverex.Domain.Common;

/// <summary>
/// Proveedores de correo y WhatsApp.
/// </summary>
public class MessagingSettings : Entity
{
    public string? SmtpHost { get; private set; }
    public int SmtpPort { get; private set; } = 587;
    public bool SmtpUseSsl { get; private set; } = true;
    public string? SmtpUser { get; private set; }
    public string? SmtpPasswordProtected { get; private set; }
    public string? SmtpFromAddress { get; private set; }
    public string? SmtpFromName { get; private set; }

    public string? WhatsAppPhoneNumberId { get; private set; }
    public string? WhatsAppTokenProtected { get; private set; }
    public string? WhatsAppTemplate { get; private set; }
    public string WhatsAppLanguage { get; private set; } = "es";

    /// <summary>Clave de país, solo dígitos.</summary>
    public string DefaultCountryCode { get; private set; } = "57";

    /// <summary>
    /// Email counts as configured only when both host and sender address are non-blank; port, user
    /// and password play no part.
    /// </summary>
    public bool EmailEnabled => !string.IsNullOrWhiteSpace(SmtpHost) && !string.IsNullOrWhiteSpace(SmtpFromAddress);

    /// <summary>
    /// The phone-number id and template must be non-blank, but the token only needs to be non-null,
    /// because Update turns an empty token into null.
    /// </summary>
    public bool WhatsAppEnabled =>
        !string.IsNullOrWhiteSpace(WhatsAppPhoneNumberId)
        && WhatsAppTokenProtected is not null
        && !string.IsNullOrWhiteSpace(WhatsAppTemplate);
    /// <summary>A quién enviarle las alertas y el resumen diario.</summary>
    public string? OwnerEmail { get; private set; }
    public string? OwnerWhatsApp { get; private set; }
    public string? AlertsTemplate { get; private set; }
    public bool DailySummary { get; private set; }
    public int DailySummaryHour { get; private set; } = 21;

    public void UpdateOwnerAlerts(string? ownerEmail, string? ownerWhatsApp, string? alertsTemplate, bool dailySummary, int dailySummaryHour)
    {
        if (dailySummaryHour is < 0 or > 23)
        {
            throw new DomainException("alerts.hour", "La hora del resumen va de 0 a 23.");
        }

        // A daily summary needs at least one destination. The email is judged after normalizing,
        // so one that normalizes to null does not count.
        if (dailySummary && Emails.Normalize(ownerEmail) is null && string.IsNullOrWhiteSpace(ownerWhatsApp))
        {
            throw new DomainException("alerts.destination", "Indique el correo o el WhatsApp del dueño para enviarle el resumen.");
        }

        // Every check and conversion runs before any assignment, so a DomainException thrown here
        // or above leaves the earlier alert settings untouched.
        var digits = Phones.Require(ownerWhatsApp, "El WhatsApp del dueño");

        OwnerEmail = Emails.Normalize(ownerEmail);
        OwnerWhatsApp = digits;
        AlertsTemplate = string.IsNullOrWhiteSpace(alertsTemplate) ? null : alertsTemplate.Trim();
        DailySummary = dailySummary;
        DailySummaryHour = dailySummaryHour;
    }


    /// <summary>Los secretos llegan ya protegidos; null los deja como están y vacío los borra.</summary>
    public void Update(
        string? host, int port, bool useSsl, string? user, string? passwordProtected, string? fromAddress, string? fromName,
        string? waPhoneId, string? waTokenProtected, string? waTemplate, string? waLanguage, string? countryCode)
    {
        // Trims a value and turns blank input into null.
        static string? C(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        if (port is < 1 or > 65535)
        {
            throw new DomainException("messaging.port", "Puerto SMTP no válido.");
        }

        if (!Emails.IsValid(fromAddress))
        {
            throw new DomainException("messaging.from", "El remitente no es un correo válido.");
        }

        SmtpHost = C(host);
        SmtpPort = port;
        SmtpUseSsl = useSsl;
        SmtpUser = C(user);

        // Null keeps the stored password and an empty string clears it. Any other value is stored
        // untrimmed, exactly as it arrived.
        if (passwordProtected is not null)
        {
            SmtpPasswordProtected = passwordProtected.Length == 0 ? null : passwordProtected;
        }

        SmtpFromAddress = Emails.Normalize(fromAddress)!;
        SmtpFromName = C(fromName);

        WhatsAppPhoneNumberId = C(waPhoneId);

        if (waTokenProtected is not null)
        {
            WhatsAppTokenProtected = waTokenProtected.Length == 0 ? null : waTokenProtected;
        }

        WhatsAppTemplate = C(waTemplate);
        WhatsAppLanguage = C(waLanguage) ?? "es";
        // Keeps only ASCII digits, falling back to "57" when none remain. For example, "+1-809"
        // becomes "1809" and "+" becomes "57".
        var country = new string((countryCode ?? "57").Where(char.IsAsciiDigit).ToArray());
        DefaultCountryCode = country.Length > 0 ? country : "57";
    }
}
