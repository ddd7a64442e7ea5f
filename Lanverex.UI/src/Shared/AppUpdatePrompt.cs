/*
 * Offers app updates through a persistent snackbar. After the first render, and only if the
 * updater is supported and checks on start, a loop wakes every 15 minutes and runs CheckAsync once
 * 4 hours have passed since the last check. The gate, the last check time and the last offered
 * version are static, so they are shared by all instances in the process. A check fetches the
 * release for the platform, asks the updater whether it is ready, and shows the offer. Clicking
 * the offer runs ApplyAsync. Dispose cancels the loop.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>Avisa cuando hay una version nueva de la app y ofrece actualizarla desde el mismo aviso.</summary>
public class AppUpdatePrompt : ComponentBase, IDisposable
{
    // Cada cuanto se pregunta por una version nueva; el bucle revisa cada 15 minutos si ya toca.
    private static readonly TimeSpan Every = TimeSpan.FromHours(4);
    // Una sola consulta a la vez.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static DateTime _lastCheckUtc = DateTime.MinValue;
    private static string? _offered;
    private readonly CancellationTokenSource _stop = new();

    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] IUpdateClient Updates { get; set; } = default!;
    [Inject] IAppUpdater AppUpdater { get; set; } = default!;

    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender && AppUpdater.IsSupported && AppUpdater.ChecksOnStart)
            _ = WatchAsync(_stop.Token);
    }

    async Task WatchAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (DateTime.UtcNow - _lastCheckUtc >= Every)
                    await CheckAsync(ct);
                await Task.Delay(TimeSpan.FromMinutes(15), ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    async Task CheckAsync(CancellationToken ct)
    {
        // A zero timeout returns false at once while another check holds the gate, so an
        // overlapping check is skipped, not queued.
        if (!await Gate.WaitAsync(0, ct))
            return;
        try
        {
            PosReleaseDto? release;
            UpdateStatusDto status;
            try
            {
                release = await Updates.GetAppReleaseAsync(AppUpdater.Platform, ct);
                // A null release still counts as a check, so the next one waits the full 4 hours.
                _lastCheckUtc = DateTime.UtcNow;
                if (release is null)
                    return;
                status = await AppUpdater.CheckAsync(release, ct);
                // Once a version has been offered, later checks that find the same version show
                // nothing again.
                if (!status.ReadyToApply || status.AvailableVersion is null || _offered == status.AvailableVersion)
                    return;
                _offered = status.AvailableVersion;
                await InvokeAsync(() =>
                {
                    Snackbar.Add($"Hay una versión nueva de la app ({status.AvailableVersion}).", Severity.Info,
                        o => { o.RequireInteraction = true; o.Action = "Actualizar"; o.ActionColor = Color.Primary; o.OnClick = _ => ApplyAsync(); }, key: "app-update");
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            // Un fallo de red no rompe nada: se vuelve a preguntar en 15 minutos.
            catch (Exception ex) when (ex is ApiException or HttpRequestException or System.Threading.Tasks.TaskCanceledException or InvalidOperationException or IOException)
            {
                // Backdating makes a retry due one loop later. A failure at time T sets the last
                // check to T minus 4 h plus 15 min, so at T plus 15 min the elapsed time is
                // exactly 4 hours.
                _lastCheckUtc = DateTime.UtcNow - Every + TimeSpan.FromMinutes(15);
                return;
            }
        }
        finally { Gate.Release(); }
    }

    async Task ApplyAsync()
    {
        // Si no se pudo aplicar, se dice por que y se ofrece de nuevo.
        var reason = await AppUpdater.ApplyAndRestartAsync();
        // A null reason means the apply went ahead; otherwise the offer comes back with the
        // reason, under the same "app-update" key.
        if (reason is not null)
        {
            Snackbar.Add(reason, Severity.Warning,
                o => { o.RequireInteraction = true; o.Action = "Actualizar"; o.ActionColor = Color.Primary; o.OnClick = _ => ApplyAsync(); }, key: "app-update");
        }
    }

    /// <summary>
    /// Cancelling ends the 15 minute delay, and WatchAsync exits through its
    /// OperationCanceledException catch.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _stop.Dispose(); }
}
