using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;
namespace Lanverex.UI.Shared;

/// <summary>
/// Guardián de sesión sin interfaz. Hace tres cosas y nada más:
///  - Renueva el acceso: una vez por hora mientras la terminal esté encendida, o cuando quede
///    menos de una hora, para que no caduque a media operación y sin bombardear al servidor.
///  - Si el servidor la revoca o la cambia de dueño, cierra la sesión de inmediato.
///  - Si cae la conexión, no cierra nada: la terminal sigue trabajando en modo de seguridad y,
///    al volver la conexión, retoma sola. El servidor decide, la terminal obedece apenas puede.
/// Si un acceso caduca de repente, «Renovar» se lo pide aquí una vez, sin alarmas falsas.
/// </summary>
public class SessionKeeper : ComponentBase, IDisposable
{
    /// <summary>Cada cuánto mientras siga el mismo acceso.</summary>
    public static readonly TimeSpan RenewEvery = TimeSpan.FromHours(1);

    [Inject] private SessionExit Exit { get; set; } = null!;
    [Inject] private ITerminalInfo Terminal { get; set; } = null!;
    [Inject] private IAuthClient Auth { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;

    private System.Threading.Timer? _timer;
    /// <summary>
    /// The hourly rule counts from when the component starts, so the first renewal comes an hour
    /// later unless the access expires sooner. Example: last renewal 09:00, now 09:40 and expiry
    /// 10:20 leaves 40 minutes, which is under an hour, so it renews.
    /// </summary>
    private DateTime _lastRenewUtc = DateTime.UtcNow;
    /// <summary>
    /// Set only while a renewal is in flight. It makes a timer tick and a RenewalRequested event
    /// that arrive together produce a single call.
    /// </summary>
    private bool _renewing;

    protected override void OnInitialized()
    {
        Session.RenewalRequested += OnRenewalRequested;
        // The callback runs on a pool thread, and InvokeAsync moves it onto the component's
        // dispatcher. The first check comes after 5 s and then one every minute, so a renewal can
        // start up to a minute after it falls due.
        _timer = new System.Threading.Timer(_ => _ = InvokeAsync(TickAsync), null,
            TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(1));
    }

    private void OnRenewalRequested() => _ = InvokeAsync(RenewAsync);

    /// <summary>
    /// Cada minuto revisa si toca renovar; revisa la fecha de caducidad y no solo las horas.
    /// </summary>
    private Task TickAsync()
        => IsDue(Session.Current, _lastRenewUtc, DateTime.UtcNow) ? RenewAsync() : Task.CompletedTask;

    /// <summary>
    /// Manda renovar por una de dos razones, y no por la simple cuesta del reloj:
    ///  - Pasó al menos una hora desde la última puntada: queda al día, sabe con certeza que
    ///    su acceso sigue siendo el del día y recoge a tiempo un despido o un ascenso.
    ///  - El acceso caduca en menos de una hora: renueva aunque no haya pasado la hora desde
    ///    la última, porque quien trabaja a la hora de cierre no puede depender de acordarse.
    /// </summary>
    public static bool IsDue(SessionDto? session, DateTime lastRenewUtc, DateTime nowUtc)
        => session is not null
           && (nowUtc - lastRenewUtc >= RenewEvery || session.ExpiresUtc - nowUtc < RenewEvery);

    private async Task RenewAsync()
    {
        if (_renewing) return;
        var current = Session.Current;
        if (current is null) return;
        // Offline means no call is made and nothing changes, so the next tick after the connection
        // returns tries again.
        if (Session.IsOffline) return;
        // The flag is set only after the early returns and cleared in finally, so it can never
        // stay stuck on.
        _renewing = true;
        try
        {
            var device = await Exit.DeviceIdAsync();
            var renewed = await Auth.RefreshSessionAsync(
                new RefreshSessionRequest(Terminal.TerminalName, Terminal.Platform, device));
            Session.Renew(renewed);
            // This is updated only on success, so after a failure IsDue stays true and every tick
            // retries.
            _lastRenewUtc = DateTime.UtcNow;
        }
        catch (ApiException ex) when (ex.StatusCode is 401 or 403)
        {
            // Revocada, despedida de este dispositivo o vendedor inactivo: fuera de inmediato.
            Session.SignOut(ex.Message);
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Conexión, reinicio del servidor o llamada demasiado cerca de otra: se intenta
            // en el siguiente giro, sin molestar a quien está trabajando.
        }
        finally { _renewing = false; }
    }

    public void Dispose()
    {
        // Detaching the handler stops the session's event from holding this component and calling
        // into it after disposal.
        Session.RenewalRequested -= OnRenewalRequested;
        _timer?.Dispose();
    }
}
