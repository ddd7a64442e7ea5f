/*
 * Keeps the owner's remote dashboard on the panel up to date and manages the owner account behind
 * it. Settings and the outcome of the last upload live in a JSON file in the data directory, which
 * is reloaded and rewritten on every operation instead of being held in memory. SaveAsync
 * registers or updates the owner account on the panel, stores the settings and then pushes
 * straight away. DisableAsync removes the account and turns the dashboard off. PushAsync gathers
 * the dashboard from report services in a fresh DI scope and uploads it; it runs from the
 * background loop and on request. Every panel call goes through SendAsync, which turns network
 * failures and error responses into AppException conflicts.
 */
using System.IO;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Infrastructure;
using Lanverex.Licensing;
using Lanverex.Server.Licensing;

namespace Lanverex.Server.Monitoring;

/// <summary>
/// Publica en el panel, cada cinco minutos, el tablero del negocio para que el dueño lo vea
/// a distancia. El tablero llega armado desde este equipo; el estado de la última subida
/// se guarda localmente.
/// </summary>
public sealed class RemoteDashboardService : BackgroundService
{
    /// <summary>Intervalo entre una subida y la siguiente: refresco visible, calmo en tráfico.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Web defaults give camelCase names in the state file and case-insensitive reading;
    /// indentation keeps the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IServiceScopeFactory scopes;
    private readonly LicenseService licenses;
    private readonly IOptions<LicensingOptions> licensing;
    private readonly IOptions<LanverexOptions> options;
    private readonly TimeProvider time;
    private readonly ILogger<RemoteDashboardService> log;
    /// <summary>
    /// Lets only one upload run at a time, so a manual push and a background push cannot interleave
    /// their panel calls and state writes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RemoteDashboardService(
        IServiceScopeFactory scopes, LicenseService licenses,
        IOptions<LicensingOptions> licensing, IOptions<LanverexOptions> options,
        TimeProvider time, ILogger<RemoteDashboardService> logger)
    {
        this.scopes = scopes;
        this.licenses = licenses;
        this.licensing = licensing;
        this.options = options;
        this.time = time;
        log = logger;
    }

    private string StateFile => Path.Combine(options.Value.ResolveDataDirectory(), "tablero-remoto.json");

    public RemoteDashboardDto Get()
    {
        var estado = Load();
        // Trailing slashes are trimmed so the owner page URL has exactly one separator; a null or
        // empty PanelUrl gives a null URL.
        string? url = licensing.Value.PanelUrl is { Length: > 0 } p ? p.TrimEnd('/') + "/dueno" : null;
        return new RemoteDashboardDto(
            licenses.PanelConfigured, estado.Enabled, estado.OwnerName, estado.OwnerEmail,
            url, estado.LastPushUtc, estado.LastError);
    }

    public async Task<RemoteDashboardDto> SaveAsync(
        Actor actor, SaveRemoteDashboardRequest request, CancellationToken ct)
    {
        // The permission is checked before any validation or network call.
        actor.Require("settings.manage");
        if (!licenses.PanelConfigured)
            throw AppException.Conflict("remote.no_panel",
                "Esta instalación no está conectada al panel de VALTEVIK.");
        // The email is trimmed and lowercased; a null email becomes "", which fails
        // MailAddress.TryCreate and raises the validation error.
        var email = request.OwnerEmail?.Trim().ToLowerInvariant() ?? "";
        if (string.IsNullOrWhiteSpace(request.OwnerName) || !MailAddress.TryCreate(email, out _))
            throw new AppException(AppErrorKind.Validation, "remote.owner",
                "Escriba el nombre y un correo válido del dueño.");
        var estado = Load();
        // A password is required only for a new registration, meaning the dashboard is off or the
        // email has changed (compared ignoring case). For example, re-saving an enabled owner with
        // the same email and no password passes, and null is sent so the panel keeps the existing
        // password.
        var nuevo = !estado.Enabled ||
                    !string.Equals(estado.OwnerEmail, email, StringComparison.OrdinalIgnoreCase);
        if (nuevo && (request.Password?.Length ?? 0) < 8)
            throw new AppException(AppErrorKind.Validation, "remote.password",
                "La contraseña del dueño debe tener al menos 8 caracteres.");
        // A password that is supplied must still have at least 8 characters; an empty string means
        // "keep the current password" and is sent as null.
        if (request.Password is { Length: > 0 and < 8 })
            throw new AppException(AppErrorKind.Validation, "remote.password",
                "La contraseña del dueño debe tener al menos 8 caracteres.");

        using var call = new HttpRequestMessage(HttpMethod.Put, "api/v1/owner/account")
        {
            Content = JsonContent.Create(new PanelOwnerAccount(
                request.OwnerName.Trim(), email, string.IsNullOrEmpty(request.Password) ? null : request.Password)),
        };
        // The panel account is updated first, so if SendAsync throws, the local state is left
        // unchanged. An AppException raised during the push that follows is recorded as LastError
        // instead of reaching the caller.
        await SendAsync(call, ct);
        estado.Enabled = true;
        estado.OwnerName = request.OwnerName.Trim();
        estado.OwnerEmail = email;
        Save(estado);
        await PushAsync(ct);
        return Get();
    }

    public async Task<RemoteDashboardDto> DisableAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("settings.manage");
        var estado = Load();
        // If the dashboard is already off or no panel is configured, only the local flag is
        // cleared. A failed DELETE throws before the flag changes.
        if (estado.Enabled && licenses.PanelConfigured)
        {
            using var call = new HttpRequestMessage(HttpMethod.Delete, "api/v1/owner/account");
            await SendAsync(call, ct);
        }
        estado.Enabled = false;
        Save(estado);
        return Get();
    }

    public async Task<RemoteDashboardDto> PushNowAsync(Actor actor, CancellationToken ct)
    {
        // A manual push needs only reports.view. When the dashboard is off it does nothing and
        // simply returns the stored state.
        actor.Require("reports.view");
        await PushAsync(ct);
        return Get();
    }

    /// <summary>
    /// Sube UN bloque con el tablero del negocio (y sus sucursales, si hay más de una) y
    /// registra el resultado EN ESTE equipo.
    /// </summary>
    internal async Task PushAsync(CancellationToken ct)
    {
        // These checks return before the gate is taken. The training-mode scope is disposed before
        // the upload scope is created.
        if (!Load().Enabled || !licenses.PanelConfigured) return;
        using (var scope = scopes.CreateScope())
            if (scope.ServiceProvider.GetService<ITrainingMode>() is { IsActive: true }) return;

        await _gate.WaitAsync(ct);
        try
        {
            using var scope = scopes.CreateScope();
            var reports = scope.ServiceProvider.GetRequiredService<ReportService>();
            var reference = scope.ServiceProvider.GetRequiredService<ReferenceData>();
            // A synthetic actor with only reports.view, so the report calls pass their permission
            // checks without a signed-in user.
            var system = new Actor(Guid.Empty, "SISTEMA",
                new HashSet<string> { "reports.view" }, "SERVIDOR", 0, null, false);
            var business = await reference.BusinessAsync(ct);
            var live = await reports.LiveAsync(system, ct);
            var chain = await reports.ChainAsync(system, ct);
            using var call = new HttpRequestMessage(HttpMethod.Post, "api/v1/owner/dashboard")
            {
                Content = JsonContent.Create(new
                {
                    businessName = business.TradeName ?? business.Name,
                    timeZone = business.TimeZoneId,
                    dashboard = live,
                    branches = chain.Branches.Count > 1 ? chain.Branches : null,
                }),
            };
            // State is read again after the panel call, so the result is recorded on the
            // latest file contents.
            DateTime? subida = null;
            // Only AppException is caught here. Because SendAsync also maps HttpRequestException
            // and TaskCanceledException to AppException, an unreachable panel or a cancelled send
            // is recorded as a failure, while errors from building the reports propagate.
            string? fallo = null;
            try
            {
                await SendAsync(call, ct);
                subida = time.GetUtcNow().UtcDateTime;
            }
            catch (AppException error)
            {
                fallo = error.Message;
                log.LogInformation("No se pudo subir el tablero del dueño: {Message}", error.Message);
            }
            var estado = Load();
            // A failed upload keeps the previous LastPushUtc. A successful one clears LastError,
            // because fallo stays null.
            if (subida is not null) estado.LastPushUtc = subida;
            estado.LastError = fallo;
            Save(estado);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SendAsync(HttpRequestMessage call, CancellationToken ct)
    {
        // License identification is attached to the request before it is sent on the panel's HTTP
        // client.
        licenses.Identify(call);
        HttpResponseMessage response;
        try { response = await licenses.PanelHttp().SendAsync(call, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw AppException.Conflict("remote.unreachable", "No se pudo contactar el panel: " + e.Message);
        }
        using (response)
        {
            if (response.IsSuccessStatusCode) return;
            // The panel's error code and message are used when they can be read; otherwise a
            // generic code is used with the status number, for example "El panel respondió 503.".
            var error = await LicenseService.SafeErrorAsync(response, ct);
            throw AppException.Conflict(error?.Code ?? "remote.panel_error",
                error?.Message ?? $"El panel respondió {(int)response.StatusCode}.");
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Primera subida al minuto de arrancar: el tablero visible, sin esperar los cinco.
        try { await Task.Delay(TimeSpan.FromMinutes(1), time, stoppingToken); }
        catch (OperationCanceledException) { return; }
        // The first push runs right after the delay. After that, WaitForNextTickAsync spaces
        // pushes by Interval, and ticks missed during a slow push trigger at most one immediate
        // push.
        using var timer = new PeriodicTimer(Interval, time);
        do
        {
            // Failures are logged and the loop continues; an OperationCanceledException ends the
            // service.
            try { await PushAsync(stoppingToken); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                log.LogWarning(e, "Falló la subida del tablero del dueño.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>
    /// A missing file, an I/O error, malformed JSON or a literal null all yield a default State,
    /// which reads as disabled.
    /// </summary>
    private State Load()
    {
        try
        {
            return File.Exists(StateFile)
                ? JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile), Json) ?? new State()
                : new State();
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return new State();
        }
    }

    private void Save(State state)
    {
        // Write failures are only logged. Get() reloads the file, so callers then see the
        // previously saved state.
        try { File.WriteAllText(StateFile, JsonSerializer.Serialize(state, Json)); }
        catch (IOException e) { log.LogWarning("No se pudo guardar {File}: {Error}", StateFile, e.Message); }
    }

    /// <summary>
    /// The persisted shape of the state file; its properties are written in camelCase through Json.
    /// </summary>
    private sealed class State
    {
        public bool Enabled { get; set; }
        public string? OwnerName { get; set; }
        public string? OwnerEmail { get; set; }
        public DateTime? LastPushUtc { get; set; }
        public string? LastError { get; set; }
    }
}
