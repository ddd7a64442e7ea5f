using System.Net.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Application.Retail;
using Lanverex.Domain.Currencies;

namespace Lanverex.Server.Licensing;

/// <summary>
/// Hilo de fondo que trae las tasas de cambio publicadas por la nube y las
/// guarda en este servidor: el BCV del día y la paralela, ambas en bolívares
/// por dólar. Al dejarlas guardadas aquí, las cajas de la red siguen operando
/// cuando la conexión a internet cae o la nube está fuera.
///
/// Pregunta a la nube cada pocas horas (lo indica la configuración); si una
/// consulta falla, avisa en el registro. Nunca inventa una tasa: lo que llega
/// sin fuente conocida, sin moneda o con valor no positivo se descarta.
///
/// La identificación de la instalación viaja en la misma petición, para que la
/// nube vea al mismo tiempo qué servicio está vivo.
/// </summary>
public sealed class ExchangeRateFeed(
    IOptions<LicensingOptions> options,
    IHttpClientFactory http,
    IServiceScopeFactory scopes,
    TimeProvider time,
    ILogger<ExchangeRateFeed> logger) : BackgroundService
{
    public const string Route = "api/v1/rates/latest";

    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(2);

    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no panel address configured the feed never calls the cloud, and this background
        // service ends quietly.
        if (string.IsNullOrWhiteSpace(options.Value.PanelUrl))
        {
            return;
        }

        // Espera a que el servidor termine de levantarse antes de la primera
        // consulta: las cajas ya pueden cobrar con las últimas tasas guardadas.
        try { await Task.Delay(TimeSpan.FromMinutes(1), time, stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Any failure other than a requested shutdown is only logged, so one bad response or outage
        // never stops later refreshes.
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RefreshAsync(stoppingToken); }
            catch (Exception ex) when (ex is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning(ex, "No se pudieron traer las tasas de cambio de la nube.");
            }

            // La cadencia la da la configuración de tasas de cambio.
            TimeSpan wait;
            // The interval is read again on every cycle, so a changed setting applies from the
            // next wait without a restart.
            try { wait = await IntervalAsync(stoppingToken); }
            catch (OperationCanceledException) { break; }

            try { await Task.Delay(wait, time, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Horas entre consultas, leídas de la configuración; el intervalo por defecto si no se puede.</summary>
    private async Task<TimeSpan> IntervalAsync(CancellationToken ct)
    {
        try
        {
            // A fresh scope is created for each read instead of keeping the rates service for the
            // life of this background service.
            using var scope = scopes.CreateScope();
            var hours = await scope.ServiceProvider
                .GetRequiredService<ExchangeRateService>()
                .CheckHoursAsync(ct);
            // A setting of 6 gives a six-hour wait. Any failure while reading it falls back to
            // DefaultInterval.
            return TimeSpan.FromHours(hours);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return DefaultInterval; }
    }

    /// <summary>
    /// Trae una vez las tasas publicadas por la nube. Público para poder
    /// probarlo sin el reloj del hilo de fondo.
    /// </summary>
    public async Task<int> RefreshAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var rates = scope.ServiceProvider.GetRequiredService<ExchangeRateService>();

        // Qué pide el negocio: BCV y/o paralela, y en qué monedas. Si ninguna
        // fuente está activa, no se llama a la nube.
        var feeds = await rates.AutomaticFeedsAsync(ct);
        if (feeds.Count == 0) { return 0; }

        // Duplicates are removed. For example, feeds BCV/USD, BCV/EUR and market/USD send
        // sources=bcv,market and currencies=USD,EUR.
        var sources = string.Join(',', feeds.Select(f => SourceKey(f.Source)).Distinct());
        var currencies = string.Join(',', feeds.Select(f => f.CurrencyCode).Distinct());

        using var client = http.CreateClient("panel");
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{Route}?sources={sources}&currencies={currencies}");

        // La petición identifica a la instalación: así la nube sabe que el
        // servicio sigue vivo aunque no se haga nada en el local.
        request.Options.Set(PanelSession.IdentifyOption, true);
        using var response = await client.SendAsync(request, ct);

        // 204: la nube no tiene tasas para estas monedas (todavía no se han
        // anunciado). No es un error: no hay nada que guardar.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent) { return 0; }

        // Any other non-success status throws here. The loop logs it, and nothing is imported on
        // that cycle.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<CloudRatesDto>(Json, ct);

        // El nuevo tipo de tasa tiene que existir en esta versión: si la nube
        // anuncia una fuente que el servidor aún no conoce, esa tasa se omite.
        // Las fuentes que sí sabe se importan igual.
        var imported = (body?.Rates ?? []).Select(r =>
        {
            var source = ParseSource(r.Source);
            // A rate with an unknown source, a zero or negative value, or a blank currency becomes
            // null and is dropped by OfType. A currency of " usd " is stored as "USD".
            return source is null || r.Value <= 0m || string.IsNullOrWhiteSpace(r.Currency)
                ? null
                : new ImportedRate(source.Value, r.Currency.Trim().ToUpperInvariant(),
                    r.Value, r.EffectiveUtc, r.Note);
        }).OfType<ImportedRate>().ToList();

        // Se guardan aquí, en el servidor: así las cajas de la red ven las mismas
        // tasas aunque la nube esté fuera o no haya internet.
        var saved = await rates.ImportAsync(imported, ct);
        if (saved > 0) { logger.LogInformation("Tasas de cambio recibidas de la nube: {Count}", saved); }
        // This is the count ImportAsync reports as saved, which can be lower than the number of
        // rates received.
        return saved;
    }

    /// <summary>
    /// Every source other than Bcv is sent as "market". Keep this in step with ParseSource so keys
    /// round-trip.
    /// </summary>
    private static string SourceKey(ExchangeRateSource source)
        => source == ExchangeRateSource.Bcv ? "bcv" : "market";

    /// <summary>Convierte la clave de la nube en la fuente de este servidor; null si no la conoce.</summary>
    private static ExchangeRateSource? ParseSource(string? key) => key?.Trim().ToLowerInvariant() switch
    {
        "bcv" => ExchangeRateSource.Bcv,
        "market" => ExchangeRateSource.Market,
        _ => null,
    };
}

/// <summary>Respuesta de la nube con las tasas publicadas.</summary>
public sealed record CloudRatesDto(IReadOnlyList<CloudRateDto> Rates);

/// <summary>Una tasa publicada por la nube.</summary>
public sealed record CloudRateDto(string Source, string Currency, decimal Value, DateTime EffectiveUtc, string? Note = null);
