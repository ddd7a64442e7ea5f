/*
 * Sends a message by email or by WhatsApp template to customers picked by a filter, then records
 * the result as a campaign with an audit entry. It first checks the actor's permission and the
 * stored messaging settings. RecipientsAsync builds the audience query that both PreviewAsync and
 * SendAsync use, so the preview count matches what a send would target. SendAsync tries every
 * recipient in turn and counts successes and failures instead of stopping at the first error. It
 * then adds the campaign and the audit entry and saves both in a single SaveChangesAsync call.
 * GetAsync lists the most recent recorded campaigns.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Campañas por correo o WhatsApp a cartera PROPIA del negocio. Solo se contacta a clientes
/// con autorización de datos (DataConsent), nunca a consumidor final, y la campaña queda registrada.
/// </summary>
public sealed class CampaignService
{
    private readonly IDataStore data;
    private readonly IUnitOfWork uow;
    private readonly IAuditLog audit;
    private readonly IClock clock;
    private readonly ISecretProtector secrets;
    private readonly IMessageSender sender;
    private readonly ReferenceData reference;

    /// <summary>Tope por envío.</summary>
    public const int MaxRecipients = 500;

    public CampaignService(
        IDataStore data,
        IUnitOfWork uow,
        IAuditLog audit,
        IClock clock,
        ISecretProtector secrets,
        IMessageSender sender,
        ReferenceData reference)
    {
        this.data = data;
        this.uow = uow;
        this.audit = audit;
        this.clock = clock;
        this.secrets = secrets;
        this.sender = sender;
        this.reference = reference;
    }

    public async Task<IReadOnlyList<CampaignDto>> GetAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("customers.manage");
        // Returns the newest campaigns first and stops at 100, so older campaigns never appear
        // here.
        List<Campaign> rows =
            await data.ListAsync(data.Query<Campaign>().OrderByDescending(c => c.CreatedUtc).Take(100), ct);
        return rows.Select(ToDto).ToList();
    }

    /// <summary>Cuántos destinatarios válidos arma el filtro (para mostrar antes de enviar).</summary>
    public async Task<int> PreviewAsync(Actor actor, CampaignChannelKind channel, CampaignAudienceKind audience, int recentDays, CancellationToken ct = default)
    {
        actor.Require("customers.manage");
        // The contract enums are cast straight to the domain enums, so their numeric values must
        // match. The count can be MaxRecipients + 1, which tells the caller that the filter goes
        // past the cap.
        return (await RecipientsAsync((CampaignChannel)channel, (CampaignAudience)audience, recentDays, ct)).Count;
    }

    public async Task<CampaignDto> SendAsync(Actor actor, SendCampaignRequest r, CancellationToken ct = default)
    {
        actor.Require("customers.manage");
        // The campaign is created before any check, but it is only added to the store after the
        // send loop, so a rejected request saves nothing.
        var c = new Campaign(r.Name, r.Subject, r.Body, (CampaignChannel)r.Channel, (CampaignAudience)r.Audience, r.RecentDays, actor.UserId, clock.UtcNow);

        // Only the first settings row is read; without one, neither channel can be used.
        MessagingSettings? s = await data.FirstOrDefaultAsync(data.Query<MessagingSettings>(), ct);
        if (s == null)
        {
            throw AppException.Conflict("messaging.not_configured", "Configure el correo o WhatsApp en Configuración › Correo y WhatsApp.");
        }
        if (c.Channel == CampaignChannel.Email && !s.EmailEnabled)
        {
            throw AppException.Conflict("messaging.no_email", "El correo no está configurado (Configuración › Correo y WhatsApp).");
        }
        // A blank or whitespace template becomes null, so a WhatsApp campaign without a template
        // fails the check below.
        string? waTemplate = string.IsNullOrWhiteSpace(r.WhatsAppTemplate) ? null : r.WhatsAppTemplate.Trim();
        if (c.Channel == CampaignChannel.WhatsApp && (waTemplate == null || s.WhatsAppPhoneNumberId == null || s.WhatsAppTokenProtected == null))
        {
            throw AppException.Conflict("messaging.no_whatsapp", "Para WhatsApp configure la cuenta e indique la plantilla aprobada de la campaña.");
        }

        List<Customer> recipients = await RecipientsAsync(c.Channel, c.Audience, c.RecentDays, ct);
        if (recipients.Count == 0)
        {
            throw new AppException(AppErrorKind.Validation, "campaign.empty", "Ningún cliente con autorización de datos cumple el filtro.");
        }
        // RecipientsAsync loads at most MaxRecipients + 1 rows, so a larger audience shows up here
        // as a count of 501 and is rejected. The message then reports 501, not the true total.
        if (recipients.Count > MaxRecipients)
        {
            throw new AppException(AppErrorKind.Validation, "campaign.too_many", $"La campaña llega a {recipients.Count} clientes; el máximo por envío es {MaxRecipients}. Acote el filtro.");
        }

        BusinessProfile b = await reference.BusinessAsync(ct);
        // The SMTP settings and the decrypted password are built only when email is enabled. For
        // WhatsApp this stays null and is never used.
        var smtp = s.EmailEnabled
            ? new SmtpSettings(s.SmtpHost, s.SmtpPort, s.SmtpUseSsl, s.SmtpUser, s.SmtpPasswordProtected == null ? null : secrets.Unprotect(s.SmtpPasswordProtected), s.SmtpFromAddress, s.SmtpFromName)
            : null;

        int sent = 0, failed = 0;
        string? lastError = null;
        foreach (Customer cust in recipients)
        {
            try
            {
                string body = c.For(cust.Name);
                if (c.Channel == CampaignChannel.Email)
                {
                    // The body is HTML-encoded before newlines become <br>, so the tags survive
                    // while any markup the user typed stays inert.
                    await sender.SendEmailAsync(smtp!, cust.Email!, c.Subject,
                        $"<p>{System.Net.WebUtility.HtmlEncode(body).Replace("\n", "<br>")}</p>"
                        + $"<p style=\"color:#666;font-size:12px\">{System.Net.WebUtility.HtmlEncode(b.Name)}. "
                        + "Recibe este mensaje porque autorizó el tratamiento de sus datos. Para no recibir más, responda este correo.</p>",
                        Array.Empty<OutgoingAttachment>(), ct);
                }
                else
                {
                    // The template gets two parameters, the customer's name and the body with its
                    // newlines turned into spaces. The token is decrypted again for each
                    // recipient.
                    await sender.SendWhatsAppTemplateAsync(
                        new WhatsAppSettings(s.WhatsAppPhoneNumberId!, secrets.Unprotect(s.WhatsAppTokenProtected!), waTemplate!, s.WhatsAppLanguage),
                        MessagingService.NormalizePhone(cust.Phone!, s.DefaultCountryCode),
                        new[] { cust.Name, body.Replace('\n', ' ') }, null, ct);
                }
                sent++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation stops the whole loop and skips the save below, so messages already
                // sent leave no campaign or audit record.
                throw;
            }
            catch (Exception ex)
            {
                failed++;
                // Only the message of the most recent failure is kept; earlier errors are
                // overwritten.
                lastError = ex.Message;
            }
        }

        c.Record(recipients.Count, sent, failed, lastError);
        data.Add(c);
        audit.Add(new AuditEntry(clock.UtcNow, "customers.campaign", actor.UserId, null, actor.Terminal,
            $"Campaña «{c.Name}» por {(c.Channel == CampaignChannel.Email ? "correo" : "WhatsApp")}: {sent} enviados, {failed} fallidos", null));
        // The campaign and the audit entry are written together in this single save.
        await uow.SaveChangesAsync(ct);
        return ToDto(c);
    }

    /// <summary>Clientes válidos para la campaña: autorización vigente y dato de contacto.</summary>
    private async Task<List<Customer>> RecipientsAsync(CampaignChannel channel, CampaignAudience audience, int recentDays, CancellationToken ct)
    {
        // Only active customers who gave data consent and are not the final-consumer placeholder
        // can receive a campaign.
        IQueryable<Customer> q = data.Query<Customer>().Where(c => c.IsActive && !c.IsFinalConsumer && c.DataConsent);
        // Email needs a non-empty address, while WhatsApp only needs a phone that is not null.
        q = channel == CampaignChannel.Email
            ? q.Where(c => c.Email != null && c.Email != "")
            : q.Where(c => c.Phone != null);
        if (audience == CampaignAudience.WithPoints)
        {
            q = q.Where(c => c.LoyaltyPoints > 0);
        }
        if (audience == CampaignAudience.RecentBuyers)
        {
            // The window is clamped to between 1 and 730 days. For example, recentDays 0 becomes 1
            // day back and 1000 becomes 730.
            DateTime since = clock.UtcNow.AddDays(-Math.Clamp(recentDays, 1, 730));
            // Only sales of kind Sale within the window make a customer a recent buyer.
            IQueryable<Guid> buyers = data.Query<Sale>().Where(s => s.IssuedUtc >= since && s.Kind == SaleKind.Sale).Select(s => s.CustomerId);
            // The buyers query is used as a subquery and is not loaded on its own.
            q = q.Where(c => buyers.Contains(c.Id));
        }
        // Sorting by name and taking one row more than the cap lets callers spot an oversized
        // audience.
        return await data.ListAsync(q.OrderBy(c => c.Name).Take(MaxRecipients + 1), ct);
    }

    private static CampaignDto ToDto(Campaign c) =>
        new(c.Id, c.Name, c.Subject, (CampaignChannelKind)c.Channel, (CampaignAudienceKind)c.Audience, c.RecentDays, c.CreatedUtc, c.Recipients, c.Sent, c.Failed, c.LastError);
}
