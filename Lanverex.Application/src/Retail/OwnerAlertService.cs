/*
 * Loads and saves the owner's alert settings, sends alerts by email and WhatsApp, and builds the
 * daily sales summary text. SettingsAsync returns the single MessagingSettings row, or adds a new
 * default one that is persisted only when SaveAsync calls SaveChangesAsync. TestAsync runs through
 * NotifyAsync. A worker calls DailySummaryHourAsync to decide whether to run and then
 * DailySummaryAsync for the text. Reading, saving and testing settings all require the
 * "settings.manage" permission.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed class OwnerAlertService(
    IDataStore data, IUnitOfWork uow, ISecretProtector secrets, IMessageSender sender,
    ReferenceData reference, IClock clock) : IOwnerNotifier
{
    private readonly IDataStore _data = data;
    private readonly IUnitOfWork _uow = uow;
    private readonly ISecretProtector _secrets = secrets;
    private readonly IMessageSender _sender = sender;
    private readonly ReferenceData _reference = reference;
    private readonly IClock _clock = clock;

    public async Task<OwnerAlertsDto> GetAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        return ToDto(await SettingsAsync(ct));
    }

    public async Task<OwnerAlertsDto> SaveAsync(
        Actor actor, OwnerAlertsDto request, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var settings = await SettingsAsync(ct);
        // Changes go onto the tracked entity, so the save below persists them together with a
        // settings row that was newly added.
        settings.UpdateOwnerAlerts(request.OwnerEmail, request.OwnerWhatsApp,
            request.AlertsTemplate, request.DailySummary, request.DailySummaryHour);
        await _uow.SaveChangesAsync(ct);
        return ToDto(settings);
    }

    /// <summary>Sends a one-off alert so the owner can confirm the route works.</summary>
    public async Task<SendResultDto> TestAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var business = await _reference.BusinessAsync(ct);
        var (email, whatsApp, errors) = await NotifyAsync(
            "Prueba de alertas · " + business.Name,
            "Las alertas de su punto de venta llegan a este destino.", ct);
        // The test fails only when no channel succeeded. With no recorded errors, neither channel
        // was configured, so the message asks for a destination.
        if (!email && !whatsApp)
            throw AppException.Conflict("alerts.failed", errors.Count > 0
                ? string.Join(" ", errors) : "Indique el correo o el WhatsApp del dueño.");
        // A partial success still returns normally, with the other channel's error appended to the
        // message.
        return new SendResultDto(email, whatsApp,
            (email && whatsApp ? "Prueba enviada por correo y WhatsApp."
             : email ? "Prueba enviada por correo." : "Prueba enviada por WhatsApp.")
            + (errors.Count > 0 ? " " + string.Join(" ", errors) : ""));
    }

    /// <summary>Delivers one alert to every configured channel, best effort.</summary>
    public async Task<(bool Email, bool WhatsApp, List<string> Failed)> NotifyAsync(
        string subject, string text, CancellationToken ct)
    {
        var settings = await SettingsAsync(ct);
        var errors = new List<string>();
        var email = false;
        var whatsApp = false;

        // Email needs both an owner address and EmailEnabled. The stored SMTP password is
        // unprotected only at send time and is passed as null when none is stored.
        if (settings.OwnerEmail is { } address && settings.EmailEnabled)
        {
            // Errors other than cancellation are recorded instead of thrown, so WhatsApp is still
            // attempted afterwards.
            try
            {
                // The text is HTML-encoded before newlines become <br>, so "a\nb" is sent as
                // "<p>a<br>b</p>".
                await _sender.SendEmailAsync(
                    new SmtpSettings(settings.SmtpHost, settings.SmtpPort, settings.SmtpUseSsl,
                        settings.SmtpUser,
                        settings.SmtpPasswordProtected is { } stored ? _secrets.Unprotect(stored) : null,
                        settings.SmtpFromAddress, settings.SmtpFromName),
                    address, subject,
                    "<p>" + System.Net.WebUtility.HtmlEncode(text).Replace("\n", "<br>") + "</p>",
                    Array.Empty<OutgoingAttachment>(), ct);
                email = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add("Correo: " + ex.Message); }
        }

        // WhatsApp needs all four values: the owner phone, the template, the phone number id and
        // the token.
        if (settings.OwnerWhatsApp is { } phone && settings.AlertsTemplate is { } template
            && settings.WhatsAppPhoneNumberId is { } phoneId
            && settings.WhatsAppTokenProtected is { } token)
        {
            try
            {
                // The template gets a single parameter, "subject: text", with newlines flattened
                // to spaces. The phone is normalized with the default country code.
                await _sender.SendWhatsAppTemplateAsync(
                    new WhatsAppSettings(phoneId,
                        _secrets.Unprotect(token),
                        template, settings.WhatsAppLanguage),
                    MessagingService.NormalizePhone(phone, settings.DefaultCountryCode),
                    [(subject + ": " + text).Replace('\n', ' ')], null, ct);
                whatsApp = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { errors.Add("WhatsApp: " + ex.Message); }
        }

        return (email, whatsApp, errors);
    }

    /// <summary>The configured summary hour, or null when it must not run.</summary>
    public async Task<int?> DailySummaryHourAsync(CancellationToken ct)
    {
        var settings = await _data.FirstOrDefaultAsync(_data.Query<MessagingSettings>(), ct);
        return settings is not null && settings.DailySummary ? settings.DailySummaryHour : null;
    }

    /// <summary>Builds the end-of-day summary for the worker.</summary>
    public async Task<string> DailySummaryAsync(DateOnly day, CancellationToken ct)
    {
        var business = await _reference.BusinessAsync(ct);
        // Local midnight and the next local midnight are converted to UTC, giving a half-open
        // range for that business day.
        var start = _clock.LocalToUtc(day.ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
        var end = _clock.LocalToUtc(day.AddDays(1).ToDateTime(TimeOnly.MinValue), business.TimeZoneId);

        var sales = await _data.ListAsync(_data.Query<Sale>()
            .Where(s => s.IssuedUtc >= start && s.IssuedUtc < end), ct);

        var issued = sales.Where(s => s.Kind == SaleKind.Sale).ToList();
        // The net total subtracts returns, but the average divides by the count of sales only.
        // Sales of 100000 and 50000 with a 20000 return give 130000 and an average of 65000.
        var total = issued.Sum(s => s.Total) - sales.Where(s => s.Kind == SaleKind.Return).Sum(s => s.Total);

        var lines = new List<string>
        {
            $"Ventas del {day:dd/MM/yyyy}: {issued.Count} por $ {total:N0}{(issued.Count > 0 ? $" (ticket promedio $ {total / issued.Count:N0})." : ".")}",
        };

        var refunds = sales.Count(s => s.Kind == SaleKind.Return);
        if (refunds > 0) lines.Add($"Devoluciones: {refunds}.");

        // Payments are taken only from sales. They are grouped by method name, falling back to the
        // enum name.
        var payments = issued.SelectMany(s => s.Payments)
            .GroupBy(p => p.MethodName ?? p.Method.ToString())
            .Select(g => $"{g.Key} $ {g.Sum(p => p.Amount):N0}").ToList();
        if (payments.Count > 0) lines.Add("Medios de pago: " + string.Join(", ", payments) + ".");

        // The top three products are ranked by summed base quantity. Ties keep their first-seen
        // order, and quantities print like 2.5.
        var top = issued.SelectMany(s => s.Lines)
            .GroupBy(l => l.ProductName).OrderByDescending(g => g.Sum(l => l.BaseQuantity))
            .Take(3).Select(g => $"{g.Key} ({g.Sum(l => l.BaseQuantity):0.##})").ToList();
        if (top.Count > 0) lines.Add("Lo más vendido: " + string.Join(", ", top) + ".");

        return string.Join("\n", lines);
    }

    private async Task<MessagingSettings> SettingsAsync(CancellationToken ct)
    {
        // No save happens here, so a new row added from GetAsync or NotifyAsync stays unsaved.
        var settings = await _data.FirstOrDefaultAsync(_data.Query<MessagingSettings>(), ct);
        if (settings is null)
        {
            settings = new MessagingSettings();
            _data.Add(settings);
        }
        return settings;
    }

    /// <summary>
    /// The WhatsApp flag is true only when both the phone number id and the token are stored. The
    /// token itself is never returned.
    /// </summary>
    private static OwnerAlertsDto ToDto(MessagingSettings s) => new(
        s.OwnerEmail, s.OwnerWhatsApp, s.AlertsTemplate, s.DailySummary, s.DailySummaryHour,
        s.EmailEnabled, s.WhatsAppPhoneNumberId != null && s.WhatsAppTokenProtected != null);
}
