/*
 * Sends e-mail through MailKit and WhatsApp template messages through Meta's Graph API.
 * SendEmailAsync validates both addresses and builds a MIME message with an HTML body and
 * attachments. It then picks the socket protection from SecurityFor, connects, authenticates when
 * a user is set, sends and disconnects. Failures are rewritten by Explain into a message that
 * names the setting to revise. SendWhatsAppTemplateAsync uploads the optional document first,
 * because the template header refers to it by the returned media id, then posts the template.
 * ReadAsync turns every non-success response from either request into an exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Lanverex.Application;
using Lanverex.Application.Abstractions;

namespace Lanverex.Infrastructure.Messaging;

/// <summary>
/// <see cref="IMessageSender"/> that sends e-mail over SMTP and WhatsApp templates through
/// the Meta Graph API, with an optional document header uploaded as media first.
/// </summary>
internal sealed class MessageSender : IMessageSender
{
    private readonly IHttpClientFactory _http;

    /// <summary>
    /// Serves both as the name of the HttpClient and as the messaging_product value in the upload
    /// and the message.
    /// </summary>
    public const string WhatsAppClient = "whatsapp";
    private const string GraphBase = "https://graph.facebook.com/v21.0/";

    public MessageSender(IHttpClientFactory http)
    {
        _http = http;
    }

    /// <exception cref="AppException">When the destination address is invalid.</exception>
    /// <exception cref="InvalidOperationException">
    /// When the server declines the credentials or the connection fails; the message explains why.
    /// </exception>
    public async Task SendEmailAsync(
        SmtpSettings smtp,
        string to,
        string subject,
        string htmlBody,
        IReadOnlyList<OutgoingAttachment> attachments,
        CancellationToken ct)
    {
        // A bad destination is the caller's input, so it surfaces as a validation error. A bad
        // sender below is a configuration problem and gets InvalidOperationException instead.
        if (!MailboxAddress.TryParse(to, out var destination))
            throw new AppException(AppErrorKind.Validation, "messaging.email", $"El correo «{to}» no es válido.");

        if (!MailboxAddress.TryParse(smtp.FromAddress, out var sender))
            throw new InvalidOperationException($"el correo remitente «{smtp.FromAddress}» no es válido.");

        // With no display name, the address itself is shown as the name.
        sender.Name = smtp.FromName ?? smtp.FromAddress;

        var message = new MimeMessage { Subject = subject };
        message.From.Add(sender);
        message.To.Add(destination);

        var body = new BodyBuilder { HtmlBody = htmlBody };
        // Each content type is parsed here, so a malformed one fails before any connection is
        // opened.
        foreach (var attachment in attachments)
            body.Attachments.Add(attachment.FileName, attachment.Content, ContentType.Parse(attachment.ContentType));
        message.Body = body.ToMessageBody();

        // Port 587 with UseSsl gives StartTls, and port 25 without it gives None. Port 465 gives
        // SslOnConnect whatever UseSsl says.
        var security = SecurityFor(smtp.Port, smtp.UseSsl);

        // MailKit's Timeout is in milliseconds, so each network operation may wait up to 20
        // seconds.
        using var client = new SmtpClient { Timeout = 20_000 };
        try
        {
            await client.ConnectAsync(smtp.Host, smtp.Port, security, ct);
            // When User is empty, no authentication is attempted, for servers that relay without
            // login. A null password is sent as an empty one.
            if (!string.IsNullOrEmpty(smtp.User))
                await client.AuthenticateAsync(smtp.User, smtp.Password ?? "", ct);
            await client.SendAsync(message, ct);
            // Passing true sends QUIT, so the session is ended with the server rather than just
            // dropped.
            await client.DisconnectAsync(true, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter above lets a cancellation requested through ct propagate unchanged. Every
            // other exception, including an OperationCanceledException the token did not cause, is
            // wrapped with Explain's text and kept as the inner exception. Explain takes the first
            // matching arm, so the specific SmtpCommandException and SmtpProtocolException cases
            // must stay above their general ones.
            throw new InvalidOperationException(Explain(e, smtp, security), e);
        }
    }

    /// <summary>
    /// How the connection must be protected: port 465 is encrypted from the start; any
    /// other port upgrades with STARTTLS when the secure connection is on, and travels
    /// in plain text otherwise.
    /// </summary>
    internal static SecureSocketOptions SecurityFor(int port, bool useSsl) => port switch
    {
        465 => SecureSocketOptions.SslOnConnect,
        _ => useSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.None,
    };

    /// <summary>
    /// In business terms: the operator should know which part of the configuration to revise.
    /// </summary>
    internal static string Explain(Exception ex, SmtpSettings smtp, SecureSocketOptions security) => ex switch
    {
        AuthenticationException =>
            "el servidor no aceptó el usuario o la contraseña. " +
            "Use la contraseña del buzón (en Gmail u Outlook, una «contraseña de aplicación»).",

        SslHandshakeException =>
            $"no se pudo cifrar la conexión con {smtp.Host}:{smtp.Port}. " +
            $"Use el puerto 587 con «Conexión segura» activada, o el 465.",

        SocketException or TimeoutException or OperationCanceledException =>
            $"no se pudo conectar con {smtp.Host}:{smtp.Port}. " +
            "Revise el servidor y el puerto, y que el antivirus o la red no bloqueen el correo.",

        SmtpCommandException { StatusCode: SmtpStatusCode.AuthenticationRequired } =>
            "el servidor pide usuario y contraseña para enviar. Complételos en la configuración.",

        SmtpCommandException { ErrorCode: SmtpErrorCode.SenderNotAccepted } =>
            $"el servidor no permite enviar como «{smtp.FromAddress}». " +
            "Use como remitente el mismo correo del usuario.",

        SmtpCommandException { ErrorCode: SmtpErrorCode.RecipientNotAccepted } =>
            "el servidor rechazó el correo de destino. Revise que esté bien escrito.",

        SmtpCommandException command =>
            $"el servidor de correo rechazó el envío: {command.Message}",

        // Without any protection chosen, a cut connection usually means the server
        // expected an encrypted one.
        SmtpProtocolException when security == SecureSocketOptions.None =>
            $"el servidor cortó la conexión. Si usa el puerto {smtp.Port}, active «Conexión segura».",

        SmtpProtocolException protocol =>
            $"el servidor de correo respondió algo inesperado: {protocol.Message}",

        _ => $"no se pudo enviar ({ex.GetType().Name}: {ex.Message}).",
    };

    /// <exception cref="InvalidOperationException">When Meta rejects the upload or the message.</exception>
    public async Task SendWhatsAppTemplateAsync(
        WhatsAppSettings wa,
        string toPhone,
        IReadOnlyList<string> bodyParameters,
        OutgoingAttachment? document,
        CancellationToken ct)
    {
        var client = _http.CreateClient(WhatsAppClient);
        // The factory hands out a new client for each call, so the bearer token set on its default
        // headers applies to this send only.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", wa.Token);

        // The header, when present, is added before the body, and the components are sent in that
        // order.
        var components = new List<object>();

        if (document is not null)
        {
            // The upload form carries the product, the MIME type and the file bytes under the file
            // field, together with the file name.
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(WhatsAppClient), "messaging_product");
            form.Add(new StringContent(document.ContentType), "type");
            var file = new ByteArrayContent(document.Content);
            file.Headers.ContentType = new MediaTypeHeaderValue(document.ContentType);
            form.Add(file, "file", document.FileName);

            // A failed upload throws in ReadAsync, so no message is sent without its document.
            using var upload = await client.PostAsync(GraphBase + wa.PhoneNumberId + "/media", form, ct);
            var media = await ReadAsync(upload, ct);
            // GetProperty throws when the success response has no id.
            var mediaId = media.GetProperty("id").GetString();

            components.Add(new
            {
                type = "header",
                parameters = new object[]
                {
                    new { type = "document", document = new { id = mediaId, filename = document.FileName } },
                },
            });
        }

        // Each body string becomes one text parameter, in order; with no parameters an empty array
        // is sent.
        components.Add(new
        {
            type = "body",
            parameters = bodyParameters.Select(p => new { type = "text", text = p }).ToArray(),
        });

        // The property names are already lowercase, so the camel-case naming that PostAsJsonAsync
        // applies by default leaves them as written.
        var message = new
        {
            messaging_product = WhatsAppClient,
            to = toPhone,
            type = "template",
            template = new
            {
                name = wa.Template,
                language = new { code = wa.Language },
                components,
            },
        };

        using var send = await client.PostAsJsonAsync(GraphBase + wa.PhoneNumberId + "/messages", message, ct);
        // The parsed body is discarded; this call only throws when Meta answers with an error.
        await ReadAsync(send, ct);
    }

    /// <exception cref="InvalidOperationException">When it fails; the message includes Meta's explanation.</exception>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The body is read before the status check, so an error response can still supply its
        // detail.
        var content = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (response.IsSuccessStatusCode) return content;

        // The detail is taken only from an object shaped error.message. For example, a 400 with
        // {"error":{"message":"Invalid parameter"}} becomes Meta respondió 400: Invalid parameter.
        var detail =
            content.ValueKind == JsonValueKind.Object &&
            content.TryGetProperty("error", out var error) &&
            error.TryGetProperty("message", out var message)
                ? message.GetString()
                : null;

        throw new InvalidOperationException($"Meta respondió {(int)response.StatusCode}{(detail is null ? "" : $": {detail}")}.");
    }
}
