using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using Lanverex.Contracts;

namespace Lanverex.App.Desktop;

/// <summary>
/// Lleva las imágenes del catálogo a la interfaz. La UI las pide bajo un origen inventado
/// y el proxy las trae del servidor actual, guardándolas en un <b>caché</b> en memoria.
/// Solo se atienden rutas <c>api/v1/...</c>, nunca un host externo.
/// </summary>
public static class ServerImageProxy
{
    /// <summary>Origen inventado bajo el que la UI pide sus imágenes.</summary>
    public static readonly Uri Origin = new("https://imagenes.lanverex.invalid/");

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static readonly ConcurrentDictionary<string, (byte[] Bytes, string Type)> Cache = new();
    const int MaxCached = 400;
    readonly static TimeSpan RetryAfter = TimeSpan.FromMinutes(1);
    static readonly ConcurrentDictionary<string, DateTime> Failed = new();

    /// <summary>
    /// Intercepta cada petición al origen inventado y la sirve desde el caché o, si es
    /// <c>api/v1/...</c>, del servidor actual. Las demás peticiones siguen su curso normal.
    /// </summary>
    public static void Attach(CoreWebView2 core, IServerEndpoint endpoint)
    {
        // El filtro abarca todo tipo de recurso bajo el origen inventado.
        core.AddWebResourceRequestedFilter($"{Origin}*", CoreWebView2WebResourceContext.All);

        core.WebResourceRequested += async (_, e) =>
        {
            // The event also fires for other filters registered on this CoreWebView2.
            if (!e.Request.Uri.StartsWith(Origin.ToString(), StringComparison.OrdinalIgnoreCase)) return;

            // The deferral keeps the request open across the await. It is completed in finally, so
            // the request is answered even after an error.
            var deferral = e.GetDeferral();
            try
            {
                var path = e.Request.Uri[Origin.ToString().Length..];
                var image = await FetchAsync(endpoint, path);
                e.Response = image is { } found
                    ? core.Environment.CreateWebResourceResponse(new MemoryStream(found.Bytes), 200, "OK",
                        $"Content-Type: {found.Type}\nCache-Control: max-age=31536000")
                    : core.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
            }
            catch (Exception ex)
            {
                Log("No se pudo entregar la imagen: " + ex.Message);
                e.Response = core.Environment.CreateWebResourceResponse(null, 502, "Bad Gateway", "");
            }
            finally { deferral.Complete(); }
        };
    }

    static async Task<(byte[] Bytes, string Type)?> FetchAsync(IServerEndpoint endpoint, string path)
    {
        // Solo se atienden rutas de la API: cualquier otra se ignora en vez de salir a Internet.
        if (!path.StartsWith("api/v1/", StringComparison.OrdinalIgnoreCase)) return null;
        var baseUrl = endpoint.BaseAddress;
        if (baseUrl is null) return null;

        var url = new Uri(baseUrl, path);
        // The key is the full URL, so images from different servers never mix.
        if (Cache.TryGetValue(url.ToString(), out var cached)) return cached;
        // A failed URL is not requested again until one minute after its failure.
        if (Failed.TryGetValue(url.ToString(), out var triedAt) && DateTime.UtcNow - triedAt < RetryAfter)
            return null;

        try
        {
            using var response = await Http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                // Un 404 no se registra; los demás códigos de error sí.
                if (response.StatusCode != HttpStatusCode.NotFound)
                    Log($"El servidor respondió {(int)response.StatusCode} a {url}.");
                return null;
            }

            // Without a Content-Type header the body is assumed to be JPEG. Non-image bodies are
            // answered with 404.
            var type = response.Content.Headers.ContentType?.MediaType ?? "image/jpeg";
            if (!type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;

            var bytes = await response.Content.ReadAsByteArrayAsync();
            var image = (bytes, type);
            // Instead of evicting single entries, everything is dropped once 400 are held.
            if (Cache.Count >= MaxCached) Cache.Clear();   // el caché se vacía al llenarse
            return Cache[url.ToString()] = image;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log($"No se pudo traer {url}: {ex.Message}");
            Failed[url.ToString()] = DateTime.UtcNow;
            return null;
        }
    }

    static int _failuresLogged;

    // El proxy atiende cada imagen de cada producto, y un servidor inalcanzable falla en
    // cadena: bastan las primeras para saber por qué las imágenes no se ven.
    static void Log(string message)
    {
        // Only the first 20 messages of the process lifetime are written, because the counter is
        // never reset.
        if (Interlocked.Increment(ref _failuresLogged) <= 20)
            AppLog.Write("WARN", "Imagenes", message);
    }
}
