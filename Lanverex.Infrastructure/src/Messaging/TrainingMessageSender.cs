/*
 * Wraps MessageSender so that both kinds of send first pass TrainingGuard.ThrowIfActive, with a
 * label naming the action, and only then reach the inner sender. While training mode is off, calls
 * pass through unchanged.
 */
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Messaging;

/// <summary>
/// <see cref="IMessageSender"/> that refuses to send while training mode is on: e-mails and
/// WhatsApp messages leave the company and cannot be undone.
/// </summary>
internal sealed class TrainingMessageSender : IMessageSender
{
    private readonly MessageSender _inner;
    private readonly ITrainingMode _training;

    public TrainingMessageSender(MessageSender inner, ITrainingMode training)
    {
        _inner = inner;
        _training = training;
    }

    public Task SendEmailAsync(
        SmtpSettings smtp,
        string to,
        string subject,
        string htmlBody,
        IReadOnlyList<OutgoingAttachment> attachments,
        CancellationToken ct)
    {
        // These methods are not async, so a refusal is thrown from the call itself, before any
        // task exists, and nothing reaches the inner sender.
        TrainingGuard.ThrowIfActive(_training, "enviar correos");
        return _inner.SendEmailAsync(smtp, to, subject, htmlBody, attachments, ct);
    }

    public Task SendWhatsAppTemplateAsync(
        WhatsAppSettings wa,
        string toPhone,
        IReadOnlyList<string> bodyParameters,
        OutgoingAttachment? document,
        CancellationToken ct)
    {
        TrainingGuard.ThrowIfActive(_training, "enviar mensajes de WhatsApp");
        return _inner.SendWhatsAppTemplateAsync(wa, toPhone, bodyParameters, document, ct);
    }
}
