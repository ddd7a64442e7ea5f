using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Server.Api;
using Lanverex.Server.Hosting;
namespace Lanverex.Server.Companies;
/// <summary>
/// One owner of the network scales across every database: a single
/// <see cref="LabelScaleRuntime"/>, started and stopped under one gate. Never in the cloud,
/// and only while the scales are enabled in the configuration.
/// </summary>
public sealed class CompanyScales(
    IServiceProvider services,
    IConfiguration configuration,
    IOptions<ServerOptions> server,
    ILogger<CompanyScales> logger)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _running;
    /// <summary>
    /// Scales are enabled when the key is absent. The cloud never runs them.
    /// </summary>
    private bool Allowed => !server.Value.IsCloud && configuration.GetValue("Lanverex:Scales:Enabled", true);
    public async Task StartAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Starting twice does nothing. _running is set only after the runtime has started, so
            // a failed start can be retried.
            if (_running || !Allowed) return;
            await services.GetRequiredService<LabelScaleRuntime>().StartAsync(ct);
            _running = true;
            logger.LogInformation("Balanzas en red a cargo de la principal");
        }
        finally { _gate.Release(); }
    }
    public async Task StopAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Stop ignores Allowed, so whatever was started is always stopped.
            if (!_running) return;
            await services.GetRequiredService<LabelScaleRuntime>().StopAsync(ct);
            _running = false;
            logger.LogInformation("La principal soltó las balanzas en red");
        }
        finally { _gate.Release(); }
    }
}
