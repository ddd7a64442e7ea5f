/*
 * Lets staff configure SMTP and WhatsApp credentials and send a sale's receipt PDF through either
 * channel or both. Settings live in a single MessagingSettings row, which is added to the store
 * the first time it is read. Secrets are encrypted through ISecretProtector when saved and
 * decrypted only when a message is built. SendSaleAsync and TestAsync work out the recipients and
 * content, then hand off to SendAsync. SendAsync tries each requested channel on its own, records
 * an audit entry, commits, and throws only when nothing was sent.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;

namespace Lanverex.Application.Retail;

/// <summary>
/// Configuración del canal (SMTP / WhatsApp) y envío del comprobante:
/// por correo, como PDF adjunto; por WhatsApp, con la plantilla configurada.
/// </summary>
public sealed class MessagingService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly ISecretProtector _secrets;
    private readonly IDocumentRenderer _renderer;
    private readonly IMessageSender _sender;
    private readonly ReferenceData _reference;
    private readonly PrintService _print;
    private readonly PosService _pos;

    public MessagingService(IDataStore data, IUnitOfWork uow, IAuditLog audit, IClock clock,
        ISecretProtector secrets, IDocumentRenderer renderer, IMessageSender sender,
        ReferenceData reference, PrintService print, PosService pos)
    {
        _data = data; _uow = uow; _audit = audit; _clock = clock; _secrets = secrets;
        _renderer = renderer; _sender = sender; _reference = reference; _print = print; _pos = pos;
    }

    // --- configuración ---

    public async Task<MessagingSettingsDto> GetSettingsAsync(Actor actor, CancellationToken ct = default)
    {
        // Reading and writing settings need "settings.manage", while listing channels and sending
        // a sale need only "sales.create".
        actor.Require("settings.manage");
        return ToDto(await SettingsAsync(ct));
    }

    public async Task<MessagingSettingsDto> SaveSettingsAsync(Actor actor, SaveMessagingSettingsRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // On the first save this may be a freshly added entity, so the call inserts the row
        // instead of updating it.
        var s = await SettingsAsync(ct);
        // The WhatsApp token is trimmed before encryption, while the SMTP password is encrypted
        // exactly as typed.
        s.Update(
            r.SmtpHost, r.SmtpPort, r.SmtpUseSsl, r.SmtpUser,
            // null = no tocar; vacío = quitar; en otro caso, cifrar.
            passwordProtected: r.SmtpPassword is null ? null : r.SmtpPassword.Length == 0 ? "" : _secrets.Protect(r.SmtpPassword),
            r.SmtpFromAddress, r.SmtpFromName,
            r.WhatsAppPhoneNumberId,
            waTokenProtected: r.WhatsAppToken is null ? null : r.WhatsAppToken.Length == 0 ? "" : _secrets.Protect(r.WhatsAppToken.Trim()),
            r.WhatsAppTemplate, r.WhatsAppLanguage, r.DefaultCountryCode);
        // The audit entry is queued before SaveChangesAsync, so the same call persists both the
        // settings and their audit record.
        _audit.Add(new AuditEntry(_clock.UtcNow, "settings.messaging", actor.UserId, null, actor.Terminal, "Configuración de correo y WhatsApp"));
        await _uow.SaveChangesAsync(ct);
        return ToDto(s);
    }

    /// <summary>Qué canales se pueden usar (sin revelar las credenciales).</summary>
    public async Task<MessagingChannelsDto> GetChannelsAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var s = await SettingsAsync(ct);
        // Only the enabled flags leave this method, so sales users never see hosts, users or
        // secrets.
        return new MessagingChannelsDto(s.EmailEnabled, s.WhatsAppEnabled);
    }

    /// <summary>
    /// Envía el comprobante en PDF: por correo como adjunto y por WhatsApp
    /// con la plantilla configurada.
    /// </summary>
    public async Task<SendResultDto> SendSaleAsync(Actor actor, Guid saleId, SendDocumentRequest r, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var sale = await _pos.GetSaleAsync(saleId, ct);
        // The customer may be null when the sale has no matching customer row; the fallbacks below
        // allow for that.
        var customer = await _data.FirstOrDefaultAsync(_data.Query<Customer>().Where(c => c.Id == sale.CustomerId), ct);
        // A value typed in the request wins once it has passed through Clean. Otherwise the stored
        // contact is used, except for the final-consumer customer. For example, an Email of "  "
        // cleans to null and the customer's own address is used.
        var email = Clean(r.Email) ?? (customer is not null && !customer.IsFinalConsumer ? customer.Email : null);
        var phone = Clean(r.Phone) ?? (customer is not null && !customer.IsFinalConsumer ? customer.Phone : null);
        // When no recipient can be found for either channel, the request is rejected before any
        // PDF is built.
        if (email is null && phone is null)
        {
            throw new AppException(AppErrorKind.Validation, "messaging.no_destination", "Indique el correo o el celular al que se envía el comprobante.");
        }

        var business = await _reference.BusinessAsync(ct);
        // The ticket document is built without opening the cash drawer and is only needed when no
        // page exists yet.
        var document = await _print.SaleTicketAsync(saleId, openDrawer: false, ct);

        // Si hay una página del comprobante ya generada se usa; si no, se
        // genera el PDF según el ancho del papel.
        var name = sale.Number + ".pdf";
        var pdfBytes = await _print.SalePageAsync(saleId, ct);
        var contentType = "application/pdf";
        if (pdfBytes is null)
        {
            // The second argument is 32 when the paper is 58 mm or narrower and 48 otherwise; for
            // example, 80 mm paper gives 48.
            pdfBytes = _renderer.RenderPdf(document, business.PaperWidthMm <= 58 ? 32 : 48);
        }
        var pdf = new OutgoingAttachment(name, contentType, pdfBytes);
        var s = await SettingsAsync(ct);

        var subject = "Comprobante " + sale.Number + " · " + business.Name;
        // The customer and business names are HTML-encoded because the body is sent as HTML, and
        // the total is formatted with N0, so it shows no decimals.
        var body = $"""
            <p>Hola {System.Net.WebUtility.HtmlEncode(sale.CustomerName)},</p>
            <p>Gracias por su compra en <b>{System.Net.WebUtility.HtmlEncode(business.Name)}</b>. Adjuntamos el comprobante <b>{sale.Number}</b>
            por <b>$ {sale.Total:N0}</b>.</p>
            <p>Documento POS: no es factura electrónica.</p>
            """;

        // These values are passed in this order as the WhatsApp template parameters: business
        // name, sale number and formatted total.
        return await SendAsync(actor, s, email, phone, subject, body,
            [business.Name, sale.Number, CountryFormat.Money(sale.Total)], pdf, sale.Number, ct);
    }

    public async Task<SendResultDto> TestAsync(Actor actor, SendDocumentRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var business = await _reference.BusinessAsync(ct);
        var s = await SettingsAsync(ct);
        // A test send has no customer fallback and no attachment. If both fields are blank,
        // SendAsync sends nothing and ends in a conflict.
        return await SendAsync(actor, s, Clean(r.Email), Clean(r.Phone),
            "Prueba de envío · " + business.Name, "<p>La configuración de correo de su punto de venta funciona.</p>",
            [business.Name, "PRUEBA", "$ 0"], null, "PRUEBA", ct);
    }

    // --- envío ---

    private async Task<SendResultDto> SendAsync(Actor actor, MessagingSettings s, string? email, string? phone,
        string subject, string body, IReadOnlyList<string> waParams,
        OutgoingAttachment? pdf, string document, CancellationToken ct)
    {
        // Failures are collected here instead of thrown, so a failure on one channel never stops
        // an attempt on the other.
        var errors = new List<string>();
        var emailSent = false;
        var waSent = false;

        if (email is not null)
        {
            // A channel that was asked for but is not enabled counts as an error message and is
            // not an exception.
            if (!s.EmailEnabled)
            {
                errors.Add("El correo no está configurado (Configuración › Correo y WhatsApp).");
            }
            else
            {
                try
                {
                    // The password is decrypted just before sending, and a missing one is passed
                    // on as null. Without a PDF, an empty attachment list is sent.
                    await _sender.SendEmailAsync(
                        new SmtpSettings(s.SmtpHost, s.SmtpPort, s.SmtpUseSsl, s.SmtpUser,
                            s.SmtpPasswordProtected is null ? null : _secrets.Unprotect(s.SmtpPasswordProtected),
                            s.SmtpFromAddress, s.SmtpFromName),
                        email, subject, body, pdf is null ? [] : [pdf], ct);
                    emailSent = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Cancellation is left to propagate. Every other exception becomes a message
                    // prefixed with the channel name.
                    errors.Add("Correo: " + ex.Message);
                }
            }
        }

        if (phone is not null)
        {
            if (!s.WhatsAppEnabled)
            {
                errors.Add("WhatsApp no está configurado (Configuración › Correo y WhatsApp).");
            }
            else
            {
                try
                {
                    // NormalizePhone runs inside the try, so an invalid number is reported as a
                    // WhatsApp error and does not abort the email result.
                    await _sender.SendWhatsAppTemplateAsync(
                        new WhatsAppSettings(s.WhatsAppPhoneNumberId, _secrets.Unprotect(s.WhatsAppTokenProtected), s.WhatsAppTemplate, s.WhatsAppLanguage),
                        NormalizePhone(phone, s.DefaultCountryCode), waParams, pdf, ct);
                    waSent = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors.Add("WhatsApp: " + ex.Message);
                }
            }
        }

        // The audit entry is recorded and saved on every outcome, including the one that throws
        // below.
        _audit.Add(new AuditEntry(_clock.UtcNow, "sales.document_sent", actor.UserId, null, actor.Terminal,
            $"{document}: correo {(emailSent ? "enviado" : "no")}, WhatsApp {(waSent ? "enviado" : "no")}"));
        await _uow.SaveChangesAsync(ct);

        // Both channels sent gives the combined text, then email alone, then WhatsApp alone. The
        // channel errors are then appended.
        var message = emailSent && waSent ? "Comprobante enviado por correo y WhatsApp."
            : emailSent ? "Comprobante enviado por correo."
            : waSent ? "Comprobante enviado por WhatsApp."
            : "No se pudo enviar el comprobante.";
        if (errors.Count > 0)
        {
            message += " " + string.Join(" ", errors);
        }
        // The request fails only when neither channel sent. A partial success returns normally,
        // with the errors in the message.
        if (!emailSent && !waSent)
        {
            throw AppException.Conflict("messaging.failed", message);
        }
        return new SendResultDto(emailSent, waSent, message);
    }

    /// <summary>Envía un correo ya armado con el canal configurado.</summary>
    public async Task SendEmailAsync(string to, string subject, string htmlBody, IReadOnlyList<OutgoingAttachment> attachments, CancellationToken ct)
    {
        // Unlike SendAsync, this path checks no permission, writes no audit entry and lets sender
        // exceptions propagate.
        var s = await SettingsAsync(ct);
        if (!s.EmailEnabled)
        {
            throw AppException.Conflict("messaging.no_email", "El correo no está configurado (Configuración › Correo y WhatsApp).");
        }
        await _sender.SendEmailAsync(
            new SmtpSettings(s.SmtpHost, s.SmtpPort, s.SmtpUseSsl, s.SmtpUser,
                s.SmtpPasswordProtected is null ? null : _secrets.Unprotect(s.SmtpPasswordProtected),
                s.SmtpFromAddress, s.SmtpFromName),
            to, subject, htmlBody, attachments, ct);
    }

    /// <summary>
    /// Lleva el teléfono a la forma internacional (sólo dígitos): un número local
    /// (7-10 dígitos) se le antepone el código de país; si ya trae uno, va tal cual.
    /// </summary>
    public static string NormalizePhone(string phone, string countryCode)
    {
        // All characters other than ASCII digits are dropped. For example, "+57 300 123 4567"
        // becomes 573001234567, which has 12 digits and is returned unchanged. "300 123 4567" has
        // 10 digits and gets the country code prepended.
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray());
        // Fewer than seven digits is rejected. There is no upper limit, and anything over ten
        // digits is assumed to already carry a country code.
        if (digits.Length < 7)
        {
            throw new AppException(AppErrorKind.Validation, "messaging.phone", "El celular no es válido.");
        }
        return digits.Length > 10 ? digits : countryCode + digits;
    }

    // --- utilidades ---

    private async Task<MessagingSettings> SettingsAsync(CancellationToken ct)
    {
        // Only the first row is used, and a missing row is created with defaults and left for the
        // caller's SaveChangesAsync to persist.
        var s = await _data.FirstOrDefaultAsync(_data.Query<MessagingSettings>(), ct);
        if (s is null)
        {
            s = new MessagingSettings();
            _data.Add(s);
        }
        return s;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, so it means "not given"; any other text is
    /// trimmed.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Secrets are reported only as has-password and has-token flags, so the protected values never
    /// leave the service.
    /// </summary>
    private static MessagingSettingsDto ToDto(MessagingSettings s) => new(
        s.SmtpHost, s.SmtpPort, s.SmtpUseSsl, s.SmtpUser,
        HasSmtpPassword: s.SmtpPasswordProtected is not null,
        s.SmtpFromAddress, s.SmtpFromName,
        s.WhatsAppPhoneNumberId, HasWhatsAppToken: s.WhatsAppTokenProtected is not null,
        s.WhatsAppTemplate, s.WhatsAppLanguage, s.DefaultCountryCode,
        s.EmailEnabled, s.WhatsAppEnabled);
}
