/*
 * Loads the owner's alert settings from Monitoring into a private form when the card starts, then
 * lets the user save them back or send a test alert, showing each outcome or ApiException message
 * in the snackbar. Save and test both raise _busy and clear it in finally, whether the call
 * succeeds or fails.
 */
using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Configura a dónde se avisa al dueño cuando un respaldo no se hace, no se sube o la prueba falla.</summary>
public partial class OwnerAlertsCard
{
    /// <summary>
    /// Stays null if the initial load fails; SaveAsync dereferences it with !, so it relies on that
    /// load having succeeded.
    /// </summary>
    private Form? _m;
    private bool _busy;
    /// <summary>
    /// Taken from the server, refreshed on load and after each save.
    /// </summary>
    private bool _emailReady;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var d = await Monitoring.GetOwnerAlertsAsync();
            _m = new Form { Email = d.OwnerEmail, WhatsApp = d.OwnerWhatsApp, Template = d.AlertsTemplate,
                            Summary = d.DailySummary, Hour = d.DailySummaryHour };
            _emailReady = d.EmailReady;
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Error); }
    }

    private sealed class Form
    {
        public string Email { get; set; }
        public string WhatsApp { get; set; }
        public string Template { get; set; }
        public bool Summary { get; set; }
        public int Hour { get; set; } = 21;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        try
        {
            // The two trailing arguments are always sent as false.
            var d = await Monitoring.SaveOwnerAlertsAsync(new OwnerAlertsDto(_m!.Email, _m.WhatsApp, _m.Template,
                _m.Summary, _m.Hour, false, false));
            _emailReady = d.EmailReady;
            Snackbar.Add("Alertas guardadas.", MudBlazor.Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Warning); }
        finally { _busy = false; }
    }

    private async Task TestAsync()
    {
        _busy = true;
        try { Snackbar.Add((await Monitoring.TestOwnerAlertsAsync()).Message, MudBlazor.Severity.Success); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, MudBlazor.Severity.Warning); }
        finally { _busy = false; }
    }
}
