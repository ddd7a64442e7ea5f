using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using Lanverex.Application;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Modules;
using Lanverex.Infrastructure.Security;
using Lanverex.Licensing;
using Lanverex.Server.Api;

namespace Lanverex.Server.Licensing;

/// <summary>
/// El conocimiento central de la instalación sobre su propia licencia: la trae del panel, la guarda
/// firmada, la evalúa y la entrega a los clientes del producto.
/// </summary>
public sealed partial class LicenseService(
    LicenseStateStore store,
    SupportContactStore support,
    LicenseTrust trust,
    PanelSession panelSession,
    IHttpClientFactory http,
    IOptions<LicensingOptions> options,
    IConfiguration configuration,
    TimeProvider time,
    Monitoring.InstallationTelemetry telemetry,
    ModuleSwitches switches,
    ILogger<LicenseService> logger)
{
    // Cada cuánto se persiste como mínimo el reloj observado.
    private static readonly TimeSpan LastSeenStep = TimeSpan.FromMinutes(10);

    /// <summary>Los puestos fijos de la demostración.</summary>
    private static readonly TerminalLimits DemoTerminals = new(1, 1, 2, 0);

    /// <summary>Nombre con el que se registra el canal HTTP hacia el panel.</summary>
    public const string PanelClient = "panel";

    /// <summary>Canal hacia el servidor de transferencia de respaldos.</summary>
    public const string PanelTransferClient = "panel-respaldos";

    private readonly Lock _gate = new();
    private LocalLicenseState? _state;
    private string? _fingerprint;
    private readonly LicenseStateStore _store = store;
    private readonly SupportContactStore _support = support;
    private readonly LicenseTrust _trust = trust;
    private readonly PanelSession _panelSession = panelSession;
    private readonly IHttpClientFactory _http = http;
    private readonly IOptions<LicensingOptions> _options = options;
    private readonly IConfiguration _configuration = configuration;
    private readonly TimeProvider _time = time;
    private readonly Monitoring.InstallationTelemetry _telemetry = telemetry;
    private readonly ModuleSwitches _switches = switches;
    private readonly ILogger<LicenseService> _logger = logger;

    /// <summary>
    /// La huella del equipo: la fijada en las opciones, una propia de la tienda cuando varias
    /// instancias comparten el equipo, o la de la máquina.
    /// </summary>
    public string Fingerprint =>
        _fingerprint ??= _options.Value.FingerprintOverride switch
        {
            { Length: > 0 } fixedValue => fixedValue,
            _ when _options.Value.Instance is { Length: > 0 } instance => MachineFingerprint.Compute([MachineFingerprint.Current(), $"tienda:{instance}"]),
            _ => MachineFingerprint.Current(),
        };

    /// <summary>Si esta instalación puede comunicarse con el panel.</summary>
    public bool PanelConfigured => !string.IsNullOrWhiteSpace(_options.Value.PanelUrl);

    private LocalLicenseState State
    {
        get
        {
            // Loaded once and cached. Every caller gets the same live instance, so changes made
            // through it must be saved under _gate.
            lock (_gate)
                return _state ??= _store.Load();
        }
    }

    /// <summary>La licencia guardada si el firmante la avala; nunca una licencia ajena manipulada en el disco.</summary>
    public LicensePayload? Payload
    {
        get
        {
            var token = State.Token;
            if (token is null)
                return null;
            try
            {
                // Verified on every read and never cached, so a token changed on disk or a rotated
                // signing key takes effect immediately.
                return SignedEnvelope.Verify<LicensePayload>(token, _trust.SigningKey());
            }
            catch (LicenseException error)
            {
                // An invalid stored token is treated as no license at all.
                _logger.LogWarning(error, "La licencia guardada no es válida: {Message}", error.Message);
                return null;
            }
        }
    }

    /// <summary>El estado vigente ahora mismo, avanzando el reloj observado de la marca de tiempo.</summary>
    public LicenseEvaluation Evaluate()
    {
        var now = _time.GetUtcNow().UtcDateTime;
        var state = State;
        // The evaluation sees the mark stored before this call. Any advance made below only
        // affects later evaluations.
        var evaluation = LicenseEvaluator.Evaluate(Payload, Fingerprint, now, state.LastSeenUtc, state.DemoStartUtc, _options.Value.DemoDays);
        // El reloj observado solo persiste de forma gruesa, para no escribir el disco en cada consulta.
        if (evaluation.Mode != LicenseMode.ClockTampered && (state.LastSeenUtc is null || now - state.LastSeenUtc > LastSeenStep))
            lock (_gate)
            {
                // The observed clock only moves forward. If the clock went back without being
                // flagged as tampered, the later stored mark is kept.
                state.LastSeenUtc = state.LastSeenUtc is { } previous && previous > now ? previous : now;
                _store.Save(state);
            }
        return evaluation;
    }

    /// <summary>Lo que se muestra en Configuración e Inicio.</summary>
    public LicenseStatusDto Status()
    {
        var evaluation = Evaluate();
        var license = Payload;
        // Without a license, the demo's fixed terminal counts are reported.
        var terminals = Terminals(license);
        var local = State;
        // ShowWarning is true when selling is blocked or at most 7 days remain. A null DaysLeft does
        // not match, so it gives false unless selling is blocked. For example, 7 days gives true
        // and 8 gives false.
        return new(
            Mode: evaluation.Mode.ToString(),
            CanSell: evaluation.CanSell,
            Message: evaluation.Message,
            ExpiresUtc: evaluation.ExpiresUtc,
            DaysLeft: evaluation.DaysLeft,
            ShowWarning: !evaluation.CanSell || evaluation.DaysLeft is <= 7,
            Kind: license?.Kind.ToString() ?? (local.DemoStartUtc is not null ? "Demo" : null),
            Customer: license?.Customer ?? local.BusinessName,
            Modules: [.. ActiveModules(license, _switches).Select(m => m.ToString())],
            Terminals: new LicenseTerminalsDto(terminals.Windows, terminals.Android, terminals.Web, terminals.Ios),
            Sites: license?.Sites ?? 1,
            Distributor: license?.DistributorName,
            InstallationId: local.InstallationId,
            Fingerprint: Fingerprint,
            LastSyncUtc: local.LastSyncUtc,
            LastSyncMessage: local.LastSyncMessage,
            PanelConfigured: PanelConfigured,
            LicenseId: license is { IsDemo: false } ? license.LicenseId : null,
            IssuedUtc: license?.IssuedUtc,
            Channel: license is null ? null : license.Channel == LicenseChannel.Distributor ? "Distribuidor" : "Directa",
            CustomerTaxId: license?.CustomerTaxId,
            Support: _support.Current is { } c
                ? new SupportContactDto(c.Name, c.IsDistributor, c.ContactName, c.Phone, c.WhatsApp, c.Email, c.Website, c.Hours, c.LegalName, c.TaxId, c.Address, c.City)
                : null,
            LicensedModules: [.. EnabledModules(license).Select(m => m.ToString())]);
    }

    /// <summary>Los puestos de una licencia; sin licencia, los fijos de la demostración.</summary>
    public static TerminalLimits Terminals(LicensePayload? payload) => payload?.Terminals ?? DemoTerminals;

    /// <summary>El certificado PDF de la licencia activada, con el fabricante y el distribuidor del momento.</summary>
    public byte[] Certificate(BrandDto brand, string version)
    {
        var evaluation = Evaluate();
        var license = Payload;
        // Demos and installations without a stored token get no certificate, even if a payload
        // verifies.
        if (license is not { IsDemo: false } || State.Token is not { } token)
            throw AppException.Conflict("license.certificate_none", "El certificado solo se expide con una licencia activada (no con la demostración).");
        // Any mode other than Licensed, including an expired or tampered one, blocks the certificate
        // and shows the evaluation message.
        if (evaluation.Mode != LicenseMode.Licensed)
            throw AppException.Conflict("license.certificate_invalid", "No se puede expedir el certificado: " + evaluation.Message);
        // El fabricante: el que informó el panel; si no, el soporte directo; si no, el de la marca.
        var support = _support.Current;
        var maker = _support.Manufacturer;
        // The manufacturer's logo is included only when the panel reported a logo version.
        var manufacturer = maker is not null
            ? CertificateParty.From(maker) with { LogoJpeg = maker.LogoVersion is null ? null : _support.Logo }
            : support is { IsDistributor: false } ? CertificateParty.From(support)
            : new CertificateParty(brand.Manufacturer, null, null, null, null, brand.Support.Phone ?? brand.Support.WhatsApp, brand.Support.Email, brand.Support.Website, null);
        // The saved distributor is shown only if its name differs from the manufacturer's,
        // ignoring case. The license's reseller name is used only when no support contact is
        // saved.
        CertificateParty? distributor = support is { IsDistributor: true } own && !string.Equals(own.Name, manufacturer.Name, StringComparison.OrdinalIgnoreCase)
            ? CertificateParty.From(own)
            : license.Channel == LicenseChannel.Distributor && license.DistributorName is { } reseller && support is null
                ? new CertificateParty(reseller, null, null, null, null, null, null, null, null)
                : null;
        // The issue date on the certificate uses local time, unlike the UTC marks in the state.
        var issued = _time.GetLocalNow().DateTime;
        return LicenseCertificate.Render(new LicenseCertificateData(
            license, token, State.InstallationId, Fingerprint, manufacturer, distributor,
            brand.ProductName, version, brand.Light.Primary, issued));
    }

    /// <summary>
    /// Los módulos que la licencia otorga (el núcleo siempre); sin licencia, la demostración local
    /// los deja probar todos. Un nombre que este servidor no conoce se ignora.
    /// </summary>
    public static IReadOnlyCollection<ModuleKind> EnabledModules(LicensePayload? payload) =>
        payload is null
            ? Enum.GetValues<ModuleKind>()
            : [.. payload.Modules
                .Select(name => Enum.TryParse<ModuleKind>(name, ignoreCase: true, out var module) ? module : ModuleKind.Core)
                .Append(ModuleKind.Core)
                .Distinct()];

    /// <summary>Los módulos que la licencia otorga, sin los que la instalación tiene apagados.</summary>
    public static IReadOnlyCollection<ModuleKind> ActiveModules(LicensePayload? payload, ModuleSwitches switches) =>
        [.. EnabledModules(payload).Where(module => !(switches.RestaurantOff && module == ModuleKind.Restaurant)
            && !(switches.PayrollOff && module == ModuleKind.Payroll)
            && !(switches.EInvoicingOff && module == ModuleKind.EInvoicing))];

    /// <summary>Activa la demostración localmente (sin panel) y, si hay panel, la registra allí.</summary>
    public async Task StartDemoAsync(string? businessName, string? email, string? phone, CancellationToken ct)
    {
        lock (_gate)
        {
            var s = State;
            s.BusinessName = businessName;
            s.Email = email;
            s.Phone = phone;
            // Una demostración ya iniciada conserva su plazo: "Empezar la demostración" se puede pulsar
            // más de una vez y no debe reiniciar los días ni ofrecerlos de nuevo.
            var started = s.DemoStartUtc ?? _time.GetUtcNow().UtcDateTime;
            s.DemoStartUtc = started;
            _store.Save(s);
        }
        // Registration runs outside the lock because it waits on the network.
        if (PanelConfigured)
            await TryRegisterDemoAsync(ct);
    }

    /// <summary>Una copia <b>independiente</b> del estado.</summary>
    public LocalLicenseState Snapshot()
    {
        // The JSON round trip gives a deep copy, so changes to it never reach the cached state.
        lock (_gate)
            return JsonSerializer.Deserialize<LocalLicenseState>(JsonSerializer.Serialize(State))!;
    }

    /// <summary>Cambia el estado local y lo guarda.</summary>
    public void Update(Action<LocalLicenseState> change)
    {
        lock (_gate)
        {
            // The change and the save happen under one lock, so no other writer can interleave.
            change(State);
            _store.Save(State);
        }
    }

    /// <summary>Si esta instalación ya tiene una licencia guardada.</summary>
    public bool HasToken => State.Token is not null;

    /// <summary>Vuelve a cifrar el estado guardado con los secretos restaurados del servidor.</summary>
    public void KeepAfterRestore(ServerSecrets restored)
    {
        // Re-encryption runs under the lock so that no concurrent save uses the old secrets.
        lock (_gate)
            _store.Rekey(restored, State);
    }

    /// <summary>Avanza el reloj observado si la marca recibida es posterior a la guardada.</summary>
    public void NoteLastSeen(DateTime? utc)
    {
        // A null mark is ignored.
        if (utc is not { } seen)
            return;
        lock (_gate)
        {
            var s = State;
            // A mark that is equal to or earlier than the stored one is ignored, so the observed
            // clock never goes back.
            if (s.LastSeenUtc is { } last && last >= seen)
                return;
            s.LastSeenUtc = seen;
            _store.Save(s);
        }
    }

    /// <summary>
    /// Inicia la demostración local si no hay licencia ni demostración, y guarda el nombre del negocio si faltaba.
    /// </summary>
    public void EnsureDemoStarted(string? businessName)
    {
        lock (_gate)
        {
            var s = State;
            var changed = false;
            if (s.BusinessName is null && !string.IsNullOrWhiteSpace(businessName))
            {
                s.BusinessName = businessName;
                changed = true;
            }
            // A demo starts only when there is neither a license nor a demo. A business name that
            // is already stored is never overwritten.
            if (s.Token is null && s.DemoStartUtc is null)
            {
                s.DemoStartUtc = _time.GetUtcNow().UtcDateTime;
                changed = true;
            }
            // The store is written only when something changed.
            if (changed)
                _store.Save(s);
        }
    }

    /// <summary>
    /// Registra la demostración en el panel; si no hay conexión, la demostración sigue local.
    /// </summary>
    private async Task TryRegisterDemoAsync(CancellationToken ct)
    {
        var s = State;
        // Only a demo that has started and has no token yet is registered.
        if (s.Token is not null || s.DemoStartUtc is null)
            return;
        try
        {
            var response = await PostAsync<LicenseResponse>(
                "api/v1/demo",
                new DemoRegistration(s.InstallationId, Fingerprint, Environment.MachineName, ApiEndpoints.ServerVersion, s.BusinessName ?? "Sin nombre", s.Email, s.Phone, s.DemoStartUtc,
                    string.IsNullOrWhiteSpace(_options.Value.DistributorCode) ? null : _options.Value.DistributorCode.Trim().ToUpperInvariant()),
                ct);
            // A failure to store the panel token throws an AppException, which the filter below
            // catches, so the demo stays local.
            StoreToken(response.Token!, response.Message, fromPanel: true);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or AppException)
        {
            _logger.LogInformation("La demo sigue local; se registrará en el panel cuando haya conexión ({Message}).", error.Message);
        }
    }

    /// <summary>Activa la licencia contactando el panel y guarda el token firmado.</summary>
    public async Task<LicenseStatusDto> ActivateAsync(string key, CancellationToken ct)
    {
        // Online activation requires a panel URL; without one, offline activation is the only
        // route.
        if (!PanelConfigured)
            throw AppException.Conflict("license.offline", "Esta instalación no tiene conexión configurada con el panel. Use la activación sin Internet.");
        var s = State;
        var normalized = Normalize(key);
        LicenseResponse response;
        try
        {
            response = await PostAsync<LicenseResponse>(
                "api/v1/activate",
                new ActivationCall(normalized, s.InstallationId, Fingerprint, Environment.MachineName, ApiEndpoints.ServerVersion, true),
                ct);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts are mapped here. Errors reported by the panel
            // arrive as AppException and propagate unchanged.
            throw AppException.Conflict("license.panel_unreachable", "No se pudo contactar el panel de licencias. Revise la conexión a Internet o use la activación sin Internet.");
        }
        // StoreToken verifies the signature and fingerprint before the installation id is adopted,
        // so a rejected token leaves the id unchanged.
        var payload = StoreToken(response.Token!, response.Message, fromPanel: true);
        AdoptInstallation(payload);
        return Status();
    }

    /// <summary>
    /// Adopta la instalación que la licencia registró en el panel cuando no coincide con la de este equipo,
    /// y reinicia la sesión con el panel.
    /// </summary>
    private void AdoptInstallation(LicensePayload payload)
    {
        // Demos and licenses without an installation id, or with Guid.Empty, never change the
        // local id.
        if (payload.IsDemo || payload.InstallationId is not { } panelInstallation || panelInstallation == Guid.Empty)
            return;
        Guid previous;
        lock (_gate)
        {
            var s = State;
            previous = s.InstallationId;
            if (previous == panelInstallation)
                return;
            s.InstallationId = panelInstallation;
            _store.Save(s);
        }
        // The panel session is reset outside the lock, and only when the id actually changed.
        _panelSession.Reset();
        _logger.LogInformation("La licencia ya estaba activada en este equipo: se reutiliza la instalación {Id} en lugar de {Previous}.", panelInstallation, previous);
    }

    /// <summary>El código de solicitud para la activación sin Internet.</summary>
    public string RequestCode(string? key)
    {
        var state = State;
        // The key is optional. When one is given it must pass the format check, or a validation
        // error is thrown.
        return global::Lanverex.Licensing.RequestCode.Encode(new ActivationRequest
        {
            InstallationId = state.InstallationId,
            Fingerprint = Fingerprint,
            MachineName = Environment.MachineName,
            AppVersion = ApiEndpoints.ServerVersion,
            RequestedUtc = _time.GetUtcNow().UtcDateTime,
            LicenseKey = string.IsNullOrWhiteSpace(key) ? null : Normalize(key),
            BusinessName = state.BusinessName,
            Email = state.Email,
            Phone = state.Phone,
        });
    }

    /// <summary>Importa un token pegado (instalaciones que sincronizan por USB).</summary>
    public LicenseStatusDto LoadToken(string token)
    {
        // The pasted token is trimmed, and fromPanel is false, so an older serial of the same
        // license is ignored.
        StoreToken(token.Trim(), "Licencia cargada manualmente.", fromPanel: false);
        return Status();
    }

    private LicensePayload StoreToken(string token, string? message, bool fromPanel)
    {
        LicensePayload payload;
        try
        {
            payload = SignedEnvelope.Verify<LicensePayload>(token, _trust.SigningKey());
        }
        catch (LicenseException error)
        {
            throw AppException.Conflict(error.Code, error.Message);
        }
        // The fingerprint is checked before anything is saved, so a token for another machine
        // never replaces the stored one. Case is ignored.
        if (!string.Equals(payload.Fingerprint, Fingerprint, StringComparison.OrdinalIgnoreCase))
            throw AppException.Conflict("license.wrong_machine", "El código corresponde a otro equipo. Genere la solicitud desde este PC.");
        lock (_gate)
        {
            var state = State;
            var current = Payload;
            // A pasted token with the same license id but a lower serial is ignored, unless the
            // stored license is a demo, so an older copy cannot roll back a renewal. Tokens from
            // the panel are always accepted.
            if (!fromPanel && current is not null && current.LicenseId == payload.LicenseId && payload.Serial < current.Serial && !current.IsDemo)
                return payload;
            // Si es exactamente la licencia guardada, se guarda igual pero no se vuelve a anunciar en el registro.
            var sameLicense = current is not null
                && current.LicenseId == payload.LicenseId
                && current.Serial == payload.Serial
                && current.State == payload.State
                && current.ExpiresUtc == payload.ExpiresUtc
                && current.Kind == payload.Kind;
            // An identical license is still written so that the sync time and message are
            // refreshed; only the log line is skipped.
            state.Token = token;
            state.LastSyncUtc = _time.GetUtcNow().UtcDateTime;
            state.LastSyncMessage = message;
            _store.Save(state);
            if (sameLicense)
                return payload;
        }
        _logger.LogInformation("Licencia guardada: {Kind} de {Customer}, vence {Expires}.", payload.Kind, payload.Customer, payload.ExpiresUtc);
        return payload;
    }

    /// <summary>
    /// Manda el estado al panel y aplica su respuesta: contacto de soporte, fabricante y licencia nueva. Devuelve
    /// null si no hubo red o el panel no respondió (el uso local no se afecta).
    /// </summary>
    public async Task<SyncResponse?> SyncAsync(int activeTerminals, CancellationToken ct)
    {
        if (!PanelConfigured)
            return null;
        var state = State;
        if (state.Token is null)
        {
            // Sin registro de demo no hay nada que sincronizar; se reenvía por si antes había caído la red.
            await TryRegisterDemoAsync(ct);
            // Registration may have stored a token. Sync only goes ahead if one now exists.
            state = State;
            if (state.Token is null)
                return null;
        }
        try
        {
            var response = await PostAsync<SyncResponse>(
                "api/v1/sync",
                new SyncCall(
                    state.InstallationId,
                    Fingerprint,
                    ApiEndpoints.ServerVersion,
                    state.Token,
                    activeTerminals,
                    state.LastCloudBackupUtc,
                    state.LastCloudBackupStatus,
                    _configuration["Lanverex:Support:DbPasswordEscrow"],
                    _telemetry.Report,
                    _telemetry.BinaryHash),
                ct,
                identify: true);
            var support = response.Support;
            if (support is not null)
                _support.Save(support);
            var manufacturer = response.Manufacturer;
            if (manufacturer is not null)
            {
                // El logo se refresca si cambió su versión o si falta el guardado.
                var oldLogo = _support.Manufacturer?.LogoVersion;
                _support.SaveManufacturer(manufacturer);
                // A null version reaches RefreshLogoAsync, which clears the stored logo.
                if (manufacturer.LogoVersion != oldLogo || (manufacturer.LogoVersion is not null && _support.Logo is null))
                    await RefreshLogoAsync(manufacturer.LogoVersion, ct);
            }
            // A renewed token that fails verification throws an AppException. The catch below then
            // records the failure and returns null.
            if (response.Token is { } renewed && renewed != state.Token)
                StoreToken(renewed, response.Message, fromPanel: true);
            else
                // Una licencia sin cambios no se reescribe; solo se guardan la hora y el mensaje.
                lock (_gate)
                {
                    state.LastSyncUtc = _time.GetUtcNow().UtcDateTime;
                    state.LastSyncMessage = response.Message ?? "Sincronizada con el panel.";
                    _store.Save(state);
                }
            return response;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or AppException)
        {
            _logger.LogInformation("No se pudo sincronizar la licencia: {Message}", error.Message);
            lock (_gate)
            {
                // On failure only the message changes; LastSyncUtc keeps the last successful sync.
                state.LastSyncMessage = "Sin conexión con el panel: " + error.Message;
                _store.Save(state);
            }
            return null;
        }
    }

    /// <summary>Marca la petición para que el canal del panel la identifique.</summary>
    public void Identify(HttpRequestMessage request) => request.Options.Set(PanelSession.IdentifyOption, true);

    /// <summary>
    /// Las credenciales de esta instalación: su id y su licencia firmada (null si no hay licencia guardada).
    /// </summary>
    public (Guid InstallationId, string? Token) Credentials
    {
        get { var s = State; return (s.InstallationId, s.Token); }
    }

    /// <summary>Canal autenticado hacia el panel.</summary>
    public HttpClient PanelHttp() => _http.CreateClient(PanelClient);

    /// <summary>Canal hacia el servidor de transferencia de respaldos.</summary>
    public HttpClient PanelTransferHttp() => _http.CreateClient(PanelTransferClient);

    private async Task RefreshLogoAsync(string? version, CancellationToken ct)
    {
        if (version is null)
        {
            _support.SaveLogo(null);
            return;
        }
        try
        {
            using var response = await PanelHttp().GetAsync("api/v1/company-logo", ct);
            // A non-success status keeps whatever logo is already stored.
            if (response.IsSuccessStatusCode)
                _support.SaveLogo(await response.Content.ReadAsByteArrayAsync(ct));
        }
        catch (HttpRequestException error)
        {
            // Only HTTP failures are logged here. Cancellation propagates to the caller.
            _logger.LogWarning("No se pudo descargar el logo del fabricante: {Message}", error.Message);
        }
    }

    /// <summary>Envía una petición al panel y lee su respuesta; un error del panel se convierte en conflicto.</summary>
    private async Task<T> PostAsync<T>(string route, object body, CancellationToken ct, bool identify = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, route) { Content = JsonContent.Create(body) };
        if (identify)
            Identify(request);
        using var response = await PanelHttp().SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            var error = await SafeErrorAsync(response, ct);
            var code = error?.Code;
            // The panel's own code and message are used when it sends them; otherwise the status
            // is given, for example a 503 gives "El panel respondió 503."
            throw AppException.Conflict(code ?? "license.panel_error", error?.Message ?? $"El panel respondió {(int)response.StatusCode}.");
        }
        // A body that deserializes to null, such as a JSON null, is also a conflict.
        return await response.Content.ReadFromJsonAsync<T>(ct)
            ?? throw AppException.Conflict("license.panel_error", "Respuesta vacía del panel.");
    }

    internal static async Task<PanelError?> SafeErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // A body that is not valid JSON returns null, and the caller falls back to the generic
            // error.
            return await response.Content.ReadFromJsonAsync<PanelError>(ct);
        }
        catch (Exception error) when (error is JsonException or NotSupportedException)
        {
            // Un cuerpo que no es un error del panel se ignora.
            return null;
        }
    }

    private static string Normalize(string key)
    {
        var normalized = LicenseKeys.Normalize(key);
        // The normalized key is matched case-sensitively: NXC followed by four dash-separated
        // groups of four upper-case letters or digits, for example NXC-AB12-CD34-EF56-GH78, 23
        // characters in total.
        if (!Regex.IsMatch(normalized, "^NXC(-[A-Z0-9]{4}){4}$"))
            throw new AppException(AppErrorKind.Validation, "license.key_format", "La clave debe tener la forma NXC-XXXX-XXXX-XXXX-XXXX.");
        return normalized;
    }
}

/// <summary>La marca de licencia que la instalación guarda entre reinicios y sincronizaciones.</summary>
public sealed class LocalLicenseState
{
    /// <summary>Identifica la instalación ante el panel. Con la licencia activada, hereda la de la licencia.</summary>
    public Guid InstallationId { get; set; } = Guid.CreateVersion7();

    /// <summary>
    /// Set once, when the demo starts. It is null when no demo has ever started.
    /// </summary>
    public DateTime? DemoStartUtc { get; set; }

    /// <summary>
    /// The highest clock value seen. Evaluate and NoteLastSeen only move it forward.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }

    /// <summary>
    /// The signed token as received. It is verified again on every read of Payload.
    /// </summary>
    public string? Token { get; set; }

    public DateTime? LastSyncUtc { get; set; }

    public string? LastSyncMessage { get; set; }

    public string? BusinessName { get; set; }

    public string? Email { get; set; }

    public string? Phone { get; set; }

    /// <summary>Último respaldo en la nube que reportó la instalación (para el panel).</summary>
    public DateTime? LastCloudBackupUtc { get; set; }

    /// <summary>Resultado del último respaldo en la nube (<c>done</c> o <c>error: …</c>).</summary>
    public string? LastCloudBackupStatus { get; set; }

    public bool BackupKeyEscrowed { get; set; }
}
