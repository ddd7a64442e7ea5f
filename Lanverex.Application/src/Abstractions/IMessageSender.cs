/*
 * Contract for sending an email through given SMTP settings, or a WhatsApp template message with
 * one document to a phone.
 */
namespace Lanverex.Application.Abstractions;

public interface IMessageSender
{
    Task SendEmailAsync(
        SmtpSettings smtp,
        string to,
        string subject,
        string htmlBody,
        IReadOnlyList<OutgoingAttachment> attachments,
        CancellationToken ct );

    Task SendWhatsAppTemplateAsync(
        WhatsAppSettings wa,
        string toPhone,
        IReadOnlyList<string> bodyParameters,
        OutgoingAttachment document,
        CancellationToken ct );
}
