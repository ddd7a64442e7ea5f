using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Customers;

/// <summary>
/// Difusión. Primero se elige QUIÉN recibe y eso dispara el conteo de
/// personas, que no son lo mismo en los dos canales: el correo reclama alguien
/// que autorizó recibir mensajes y
/// WhatsApp, además, pide que la plantilla ya esté aprobada — así que se pide
/// su nombre en vez de un texto libre.
/// </summary>
public partial class CampaignDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ICampaignClient Campaigns { get; set; } = null!;

    private CampaignChannelKind _channel = CampaignChannelKind.Email;
    private CampaignAudienceKind _audience = CampaignAudienceKind.AllWithConsent;
    private int _days = 90;
    private string? _name, _subject, _body, _template, _error;
    private int? _count;
    private bool _busy;

    public static string AudienceLabel(CampaignAudienceKind audience, int days) => audience switch
    {
        CampaignAudienceKind.RecentBuyers => $"Compraron en {days} días",
        CampaignAudienceKind.WithPoints => "Con puntos",
        _ => "Todos los que autorizaron"
    };

    protected override Task OnInitializedAsync() => CountAsync();

    /// <summary>
    /// Channel, audience and days all change who can be reached, so each change recounts.
    /// </summary>
    private Task ChannelChanged(CampaignChannelKind c) { _channel = c; return CountAsync(); }
    private Task AudienceChanged(CampaignAudienceKind a) { _audience = a; return CountAsync(); }
    private Task DaysChanged(int d) { _days = d; return CountAsync(); }

    private async Task CountAsync()
    {
        // Clearing first shows "Calculando…" and disables Send until the preview returns; on
        // failure it stays null, which keeps sending blocked.
        _count = null;
        try
        {
            _count = await Campaigns.PreviewCampaignAsync(_channel, _audience, _days);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
        }
    }

    private async Task SendAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // An unset name or body goes as an empty string; subject and template may go as null.
            var request = new SendCampaignRequest(_name ?? "", _subject, _body ?? "", _channel,
                _audience, _days, _template);
            var run = await Campaigns.SendCampaignAsync(request);
            // Closes only on success; an ApiException keeps the dialog open with its message.
            MudDialog.Close(DialogResult.Ok(run));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
