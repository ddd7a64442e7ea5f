using System.Net.Http.Json;
using Lanverex.Licensing;
using Lanverex.Server.Licensing;
using Lanverex.Tunnel;

namespace Lanverex.Server.Tunnel;

/// <summary>
/// The watchman of remote access: while the owner has it on, it asks the panel for the tunnel
/// pass (<see cref="TunnelRoutes.Pass"/>), verifies it with the panel's key and keeps a
/// <see cref="TunnelConnector"/> dialing the relay, which joins the hops to this server's internal
/// tunnel port (<see cref="TunnelEndpoint"/>). Off, refused or unreachable, nothing stays open
/// outside; <see cref="Status"/> says which.
/// </summary>
public sealed class TunnelClient(RemoteAccessStore settings, LicenseService licenses, LicenseTrust trust,
    TunnelEndpoint endpoint, TimeProvider time, ILogger<TunnelClient> logger) : BackgroundService
{
    private static readonly TimeSpan RetryAfterRefusal = TimeSpan.FromMinutes(5);

    private volatile TunnelStatus _status = new("off", "El acceso desde Internet está apagado.");
    private TunnelConnector? _connector;
    private TunnelPassResponse? _pass;

    public TunnelStatus Status
    {
        get
        {
            // While the connector runs, its own state is the live answer.
            if (_connector is { } connector && _pass is { } pass)
            {
                return connector.LastConnectedUtc is { } since && connector.LastError is null
                    ? new TunnelStatus("connected", "Conectado.", pass.Address, since)
                    : new TunnelStatus("connecting", connector.LastError ?? "Conectando con el relevo…", pass.Address);
            }

            return _status;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (!settings.Enabled)
                {
                    _status = new TunnelStatus("off", "El acceso desde Internet está apagado.");
                    await settings.WaitForChangeAsync(Timeout.InfiniteTimeSpan, stoppingToken);
                    continue;
                }

                var first = await FetchPassAsync(stoppingToken);
                if (first is null)
                {
                    await settings.WaitForChangeAsync(RetryAfterRefusal, stoppingToken);
                    continue;
                }

                await RunConnectorAsync(first, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                _status = new TunnelStatus("error", "No se pudo contactar el panel: " + ex.Message);
                await settings.WaitForChangeAsync(RetryAfterRefusal, stoppingToken);
            }
        }
    }

    /// <summary>Runs the connector until the pass is withdrawn or the owner switches access off.</summary>
    private async Task RunConnectorAsync(ConnectorPass first, CancellationToken stoppingToken)
    {
        using var session = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        var connector = new TunnelConnector("127.0.0.1", endpoint.Port, logger, time);
        _connector = connector;
        var run = connector.RunAsync(first, FetchPassAsync, session.Token);
        try
        {
            while (!run.IsCompleted && settings.Enabled)
            {
                await Task.WhenAny(run, settings.WaitForChangeAsync(Timeout.InfiniteTimeSpan, session.Token));
            }
        }
        finally
        {
            await session.CancelAsync();
            try { await run; } catch (OperationCanceledException) { }
            _connector = null;
            _status = connector.LastError is { } error
                ? new TunnelStatus("error", error)
                : new TunnelStatus("off", "El acceso desde Internet está apagado.");
        }

        if (settings.Enabled && connector.LastError is not null)
        {
            await settings.WaitForChangeAsync(RetryAfterRefusal, stoppingToken);
        }
    }

    /// <summary>
    /// The pass from the panel, verified; null when the panel is not configured, refuses, or hands
    /// over something that does not verify (the status tells why).
    /// </summary>
    private async Task<ConnectorPass?> FetchPassAsync(CancellationToken ct)
    {
        if (!licenses.PanelConfigured || !licenses.HasToken)
        {
            _status = new TunnelStatus("unavailable", "El acceso desde Internet necesita la licencia registrada en el panel.");
            return null;
        }

        _status = new TunnelStatus("connecting", "Pidiendo el pase del túnel al panel…");
        using var request = new HttpRequestMessage(HttpMethod.Post, TunnelRoutes.Pass);
        licenses.Identify(request);
        using var response = await licenses.PanelHttp().SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var error = await LicenseService.SafeErrorAsync(response, ct);
            _status = new TunnelStatus("refused", error?.Message ?? $"El panel respondió {(int)response.StatusCode}.");
            logger.LogInformation("El panel no entregó el pase del túnel: {Message}", _status.Message);
            return null;
        }

        var answer = await response.Content.ReadFromJsonAsync<TunnelPassResponse>(ct);
        try
        {
            var pass = TunnelPass.Verify(answer?.Pass ?? "", trust.SigningKey(), time.GetUtcNow().UtcDateTime);
            _pass = answer;
            return new ConnectorPass(answer!.Pass, RelayUri(answer.RelayUrl), pass.ExpiresUtc);
        }
        catch (LicenseException ex)
        {
            _status = new TunnelStatus("refused", ex.Message);
            return null;
        }
    }

    /// <summary>The relay is published as a web address; the connector dials it as a WebSocket.</summary>
    internal static Uri RelayUri(string relayUrl)
    {
        var builder = new UriBuilder(relayUrl);
        builder.Scheme = builder.Scheme switch { "https" => "wss", "http" => "ws", var other => other };
        return builder.Uri;
    }
}

/// <summary>
/// Registered beside <see cref="TunnelClient"/> for the upload of the offline dashboard to the relay
/// (<see cref="TunnelRoutes.Dashboard"/>); nothing in the server calls it yet.
/// </summary>
public sealed class TunnelDashboardUpload;
