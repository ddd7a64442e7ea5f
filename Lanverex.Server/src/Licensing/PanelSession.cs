using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

using Lanverex.Infrastructure.Security;
using Lanverex.Licensing;

namespace Lanverex.Server.Licensing;

/// <summary>Sesión del panel: intercambia la instalación, la huella y la licencia por tokens de la nube
/// (<c>api/v1/auth/token</c>), renueva con el de refresco y guarda la sesión cifrada en el disco local, de modo que un
/// reinicio no repite el intercambio.</summary>
public sealed class PanelSession
{
  public static readonly HttpRequestOptionsKey<bool> IdentifyOption = new("lanverex.panel.identify");
  /// <summary>
  /// Tokens count as expired two minutes early. With ExpiresUtc 10:00 and now 09:58:30, the token
  /// is not usable and gets renewed.
  /// </summary>
  private static readonly TimeSpan Margin = TimeSpan.FromMinutes(2);
  private static readonly TimeSpan RetryUnsupported = TimeSpan.FromHours(6);

  private readonly string _dataDirectory;
  private readonly IHttpClientFactory _http;
  private readonly TimeProvider _time;
  private readonly ILogger<PanelSession> _logger;
  private readonly SemaphoreSlim _gate = new(1, 1);
  private PanelTokenResponse? _tokens;
  private bool _loaded;
  private DateTime _unsupportedUntil;

  public PanelSession(string dataDirectory, IHttpClientFactory http, TimeProvider time, ILogger<PanelSession> logger)
    => (_dataDirectory, _http, _time, _logger) = (dataDirectory, http, time, logger);

  private string FilePath => Path.Combine(_dataDirectory, "panel-session.bin");

  /// <summary>Token de acceso vigente, renovándolo o intercambiándolo por la licencia si hace falta; <c>null</c> si la
  /// nube no cooperó (sin licencia aún, sin red o sin token que pedir).</summary>
  public async Task<string?> AccessTokenAsync(Guid installationId, string fingerprint, string? license, CancellationToken ct)
  {
    await _gate.WaitAsync(ct);
    try
    {
      var now = _time.GetUtcNow().UtcDateTime;
      // The session file is read only once, under the gate. Reset sets _loaded, so a cleared
      // session is not reloaded from disk.
      if (!_loaded)
      {
        _tokens = Load();
        _loaded = true;
      }
      if (_tokens is { } current && Usable(current.ExpiresUtc, now))
        return current.AccessToken;
      // A failed refresh stores null, which drops the session and deletes the file, then falls
      // through to a full exchange with the license.
      if (_tokens is { } held && Usable(held.RefreshExpiresUtc, now))
      {
        var fresh = await RequestAsync("api/v1/auth/refresh", new PanelRefreshRequest(installationId, fingerprint, held.RefreshToken), ct);
        Store(fresh);
        if (fresh is not null)
          return fresh.AccessToken;
      }
      // Without a license there is nothing to exchange. After a 404/405 the exchange is skipped
      // until _unsupportedUntil, for example six hours later. Refresh is not held back by this.
      if (license is null || now < _unsupportedUntil)
        return null;
      var response = await RequestAsync("api/v1/auth/token", new PanelTokenRequest(installationId, fingerprint, license), ct);
      Store(response);
      return response?.AccessToken;
    }
    finally { _gate.Release(); }
  }

  private static bool Usable(DateTime expiresUtc, DateTime now) => expiresUtc > now + Margin;

  /// <summary>Olvida la sesión: al cambiar la licencia el identificador apunta a otra instalación registrada y la nube
  /// debe dar una nueva, no la vieja renovada.</summary>
  public void Reset()
  {
    _gate.Wait();
    try { Store(null); _loaded = true; }
    finally { _gate.Release(); }
  }

  /// <summary>Marca expirado el token de acceso para que el próximo uso lo renueve.</summary>
  public void Invalidate()
  {
    // Only the access expiry is cleared. The refresh token stays, so the next call refreshes
    // instead of exchanging the license again.
    if (_tokens is { } held) _tokens = held with { ExpiresUtc = DateTime.MinValue };
  }

  /// <summary>Pide tokens al panel; <c>null</c> ante fallo de red, una respuesta de error o un 404/405 (versión antigua
  /// del panel, que no los entiende): las llamadas siguen saliendo identificadas con encabezados y se reintenta tras un
  /// plazo.</summary>
  private async Task<PanelTokenResponse?> RequestAsync(string route, object body, CancellationToken ct)
  {
    try
    {
      using var response = await _http.CreateClient("panel").PostAsJsonAsync(route, body, ct);
      // A 404 or 405 means the panel lacks these routes, so exchanges pause for RetryUnsupported.
      if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
      {
        _unsupportedUntil = _time.GetUtcNow().UtcDateTime + RetryUnsupported;
        return null;
      }
      if (!response.IsSuccessStatusCode)
      {
        var problem = await LicenseService.SafeErrorAsync(response, ct);
        _logger.LogWarning("El panel no entregó tokens ({Status}): {Message}", (int)response.StatusCode, problem?.Message);
        return null;
      }
      return await response.Content.ReadFromJsonAsync<PanelTokenResponse>(ct);
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
    {
      _logger.LogInformation("No se pudieron renovar los tokens del panel: {Message}", ex.Message);
      return null;
    }
  }

  private void Store(PanelTokenResponse? tokens)
  {
    _tokens = tokens;
    try
    {
      if (tokens is null)
      {
        if (File.Exists(FilePath)) File.Delete(FilePath);
        return;
      }
      // The file holds the tokens encrypted with ProtectLocal. Load treats a file it cannot
      // decrypt or parse as no session.
      File.WriteAllBytes(FilePath, ServerSecrets.ProtectLocal(JsonSerializer.SerializeToUtf8Bytes(tokens)));
    }
    catch (IOException ex)
    { _logger.LogWarning("No se pudo guardar la sesión del panel: {Message}", ex.Message); }
  }

  private PanelTokenResponse? Load()
  {
    try
    {
      return File.Exists(FilePath) ? JsonSerializer.Deserialize<PanelTokenResponse>(ServerSecrets.UnprotectLocal(File.ReadAllBytes(FilePath))) : null;
    }
    catch (Exception ex) when (ex is IOException or JsonException or System.Security.Cryptography.CryptographicException)
    { return null; }
  }
}

/// <summary>Identifica ante el panel las llamadas marcadas con <see cref="PanelSession.IdentifyOption"/>: con Bearer si
/// hay token y, si no, con los encabezados de instalación, huella y licencia.</summary>
public sealed class PanelAuthHandler : DelegatingHandler
{
  private readonly PanelSession _session;
  private readonly IServiceProvider _services;

  public PanelAuthHandler(PanelSession session, IServiceProvider services)
    => (_session, _services) = (session, services);

  protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
  {
    // Requests without the option, or with it set to false, pass through untouched.
    if (!request.Options.TryGetValue(PanelSession.IdentifyOption, out var identify) || !identify)
      return await base.SendAsync(request, ct);
    var licenses = _services.GetRequiredService<LicenseService>();
    var (installationId, license) = licenses.Credentials;
    var token = await _session.AccessTokenAsync(installationId, licenses.Fingerprint, license, ct);
    Authorize(request, token, installationId, licenses.Fingerprint, license);
    var response = await base.SendAsync(request, ct);
    // A 401 sent without a token, using headers only, is returned as is, since renewing cannot
    // change it.
    if (response.StatusCode != HttpStatusCode.Unauthorized || token is null)
      return response;
    // 401 puntual: el token se había vuelto inválido (reinstalación o rotación). Se renueva una vez y se repite la
    // llamada sólo si no lleva cuerpo; en cualquier otro caso se entrega el 401 como un fallo más.
    _session.Invalidate();
    // A request with a body is not resent, because its content may already have been read by the
    // first send.
    if (request.Content is not null)
      return response;
    // Only the second response is returned, so the first is disposed here.
    response.Dispose();
    token = await _session.AccessTokenAsync(installationId, licenses.Fingerprint, license, ct);
    Authorize(request, token, installationId, licenses.Fingerprint, license);
    return await base.SendAsync(request, ct);
  }

  /// <summary>Con token la llamada va con Bearer y sin los tres encabezados; sin token (todavía) se identifica con los
  /// encabezados.</summary>
  private static void Authorize(HttpRequestMessage request, string? token, Guid installationId, string fingerprint, string? license)
  {
    // Authorize runs twice on a retry. Headers.Add would append duplicates, so the three headers
    // are removed first.
    foreach (var name in new[] { "X-Lanverex-Installation", "X-Lanverex-Fingerprint", "X-Lanverex-License" })
      request.Headers.Remove(name);
    if (token is not null)
    {
      request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
      return;
    }
    // This clears a Bearer value left by the first attempt when the retry gets no token.
    request.Headers.Authorization = null;
    request.Headers.Add("X-Lanverex-Installation", installationId.ToString());
    request.Headers.Add("X-Lanverex-Fingerprint", fingerprint);
    if (license is not null)
      request.Headers.Add("X-Lanverex-License", license);
  }
}
