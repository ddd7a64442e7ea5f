/*
 * Contract for a WhatsApp multi-device sender: check availability, then send a message task's text
 * and get back whether it was accepted, plus a phone and port that may be null.
 */
using Lanverex.Domain.Messaging;

namespace Lanverex.Application.Abstractions;

public interface IWhatsAppMultiDeviceSender
{
    Task<bool> IsAvailableAsync(CancellationToken ct);
    Task<WhatsAppMultiDeviceSendResult> SendTextAsync(string messageId, MessageTask task, CancellationToken ct);
}

public sealed record WhatsAppMultiDeviceSendResult(bool Accepted, string? ConfirmedPhone, int? ConfirmedPort);
