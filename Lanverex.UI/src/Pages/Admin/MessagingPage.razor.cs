/*
 * Loads the SMTP and WhatsApp messaging settings into an editable form and saves them back. On
 * initialisation the settings go into _status and are copied into a private Form. Save and test
 * both persist the form through StoreAsync, and test then sends a test message to the entered
 * email and phone. _busy is set while either runs and is cleared in finally. ApiException messages
 * are shown as snackbars.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

public partial class MessagingPage
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IMessagingClient Messaging { get; set; } = null!;

    private MessagingSettingsDto? _status;
    /// <summary>
    /// Stays null if loading fails, yet StoreAsync dereferences it with !, so saving and testing
    /// need a successful load first.
    /// </summary>
    private Form? _m;
    private string? _testEmail, _testPhone;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var s = await Messaging.GetMessagingSettingsAsync();
            _status = s;
            _m = new Form
            {
                Host = s.SmtpHost, Port = s.SmtpPort, UseSsl = s.SmtpUseSsl, User = s.SmtpUser,
                FromAddress = s.SmtpFromAddress, FromName = s.SmtpFromName,
                PhoneNumberId = s.WhatsAppPhoneNumberId, Template = s.WhatsAppTemplate,
                Language = s.WhatsAppLanguage, CountryCode = s.DefaultCountryCode
            };
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        try { await StoreAsync(); Snackbar.Add("Configuración guardada.", Severity.Success); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    private async Task StoreAsync()
    {
        var m = _m!;
        // The form never receives the password or token from the loaded settings, so an empty
        // field is sent as null rather than as an empty string.
        var r = await Messaging.SaveMessagingSettingsAsync(new SaveMessagingSettingsRequest(
            m.Host!, m.Port, m.UseSsl, m.User,
            string.IsNullOrEmpty(m.Password) ? null : m.Password,
            m.FromAddress!, m.FromName!,
            m.PhoneNumberId!,
            string.IsNullOrEmpty(m.Token) ? null : m.Token,
            m.Template!, m.Language!, m.CountryCode!));
        // _status takes the settings the server returns. The secrets are cleared, so a later save
        // sends null for them unless they are typed again.
        _status = r; m.Password = m.Token = null;
    }

    private async Task TestAsync()
    {
        _busy = true;
        // Saves first so the test uses the current form values. If saving throws ApiException, no
        // test message is sent.
        try { await StoreAsync(); Snackbar.Add((await Messaging.TestMessagingAsync(new SendDocumentRequest(_testEmail, _testPhone))).Message, Severity.Success); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    private sealed class Form
    {
        public string? Host { get; set; }
        public int Port { get; set; } = 587;
        public bool UseSsl { get; set; } = true;
        public string? User { get; set; }
        public string? Password { get; set; }
        public string? FromAddress { get; set; }
        public string? FromName { get; set; }
        public string? PhoneNumberId { get; set; }
        public string? Token { get; set; }
        public string? Template { get; set; }
        public string? Language { get; set; } = "es";
        public string? CountryCode { get; set; } = "57";
    }
}
