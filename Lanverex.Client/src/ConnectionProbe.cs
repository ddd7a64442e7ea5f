/*
 * Checks a server address before it is used by parsing it, classifying its network, and sending
 * one GET to the info endpoint with this client's contract version header. ProbeAsync records each
 * outcome as a step in a list and also pushes it to the optional progress callback as it happens,
 * so callers can show progress live and still get every step in the result. QuickInfoAsync sends
 * the same request but returns only the info, or null. Both build their request through SendAsync.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Prueba una dirección del servidor antes de usarla: que se entienda, que responda
/// <c>api/v1/info</c>, que sea un servidor Lanverex que acepte esta versión del cliente y cuánto
/// tarda. Usa el cliente HTTP corto «lanverex-probe», sin sesión.
/// </summary>
public sealed class ConnectionProbe(IHttpClientFactory factory) : IConnectionProbe
{
    /// <summary>Versión del contrato que envía <see cref="LanverexApiClient"/>.</summary>
    private const int ClientApiVersion = 1;
    private const string InfoPath = "api/v1/info";
    /// <summary>
    /// Web defaults read the info JSON with case-insensitive, camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<ProbeResult> ProbeAsync(string input, Action<ProbeStep>? progress = null, CancellationToken ct = default)
    {
        var steps = new List<ProbeStep>();
        void Step(ProbeState state, string text)
        {
            var step = new ProbeStep(state, text);
            steps.Add(step);
            progress?.Invoke(step);
        }
        // Every failure adds a Failed step holding the error text before building the result, so
        // the error is always the last step as well.
        ProbeResult Fail(Uri? address, string error, NetworkKind network, int? ms = null, ServerInfoDto? info = null)
        {
            Step(ProbeState.Failed, error);
            return new ProbeResult(false, address, steps, error, info, ms, network);
        }

        if (!ServerAddress.TryParse(input, out var address))
            return Fail(null, $"«{input}» no es una dirección de servidor válida.", default);
        var network = ServerAddress.Classify(address);
        var display = ServerAddress.Display(address);
        Step(ProbeState.Ok, $"Dirección {display} ({ServerAddress.Label(network)}).");

        // The clock starts before the request, so the time covers the connection, the status line
        // and the body read.
        var clock = Stopwatch.StartNew();
        ServerInfoDto? info;
        try
        {
            using var response = await SendAsync(address, ct);
            if (!response.IsSuccessStatusCode)
                return Fail(address, $"{display} respondió {(int)response.StatusCode}: no es un servidor Lanverex.", network);
            info = await response.Content.ReadFromJsonAsync<ServerInfoDto>(Json, ct);
        }
        catch (HttpRequestException e)
        {
            return Fail(address, $"No responde {display} ({e.Message}).", network);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return Fail(address, $"{display} no respondió a tiempo.", network);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an empty body and fails at the null check below with
            // the same "not a Lanverex server" message.
            info = null;
        }
        // Only replies that reached this point carry a time; the earlier failures pass none.
        var ms = (int)clock.ElapsedMilliseconds;
        if (info is null)
            return Fail(address, $"{display} respondió, pero no es un servidor Lanverex.", network, ms);
        Step(ProbeState.Ok, $"Servidor Lanverex {info.Version}{(info.BusinessName is { } name ? " de " + name : "")}.");

        // For example, a server demanding version 2 fails against ClientApiVersion 1, and the info
        // is kept so the caller can still show the server's version.
        if (info.MinClientApiVersion > ClientApiVersion)
            return Fail(address, "El servidor es más nuevo que este programa: actualícelo para conectarse.", network, ms, info);

        // A slow reply only warns and the probe still succeeds: 151 ms gives Warning, while 150 ms
        // gives Ok.
        Step(ms > 150 ? ProbeState.Warning : ProbeState.Ok, $"Respuesta en {ms} ms.");
        return new ProbeResult(true, address, steps, null, info, ms, network);
    }

    /// <summary>La información del servidor, o null si no responde como un servidor Lanverex.</summary>
    public async Task<ServerInfoDto> QuickInfoAsync(Uri address, CancellationToken ct = default)
    {
        try
        {
            using var response = await SendAsync(address, ct);
            // A non-success status returns null without reading the body.
            return response.IsSuccessStatusCode ? (await response.Content.ReadFromJsonAsync<ServerInfoDto>(Json, ct))! : null!;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException
                                  || (e is TaskCanceledException && !ct.IsCancellationRequested))
        {
            return null!;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(Uri address, CancellationToken ct)
    {
        // Only the request is disposed here; the response is returned, and both callers dispose it
        // with using.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(address, InfoPath));
        request.Headers.Add(LanverexApiClient.ApiVersionHeader, ClientApiVersion.ToString());
        return await factory.CreateClient("lanverex-probe").SendAsync(request, ct);
    }
}
