/*
 * Typed HTTP client for the Lanverex backend, spread across a partial class whose shown part
 * covers companies, system, setup, auth, users and roles, audit, backup, currencies, data reset,
 * training, master deletion and document downloads. Each public method builds a path, usually
 * under ApiBasePath, and passes through SendCoreAsync. SendCoreAsync resolves the path against the
 * configured server address and adds the version header, decorator headers, bearer token and JSON
 * body. It then sends the request and turns connection failures, timeouts and non-success statuses
 * into ApiException. SendAsync<T>, GetAsync<T> and ReadAsync<T> then deserialize the successful
 * body using the shared Json options.
 */
namespace Lanverex.Client;

using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanverex.Contracts;

/// <summary>
/// Cliente HTTP del backend. Envía el tope de contrato (X-Lanverex-Api-Version) y el token en cada llamada.
/// </summary>
public sealed partial class LanverexApiClient : IAccountingClient, IDemoDataClient, ILiveDashboardClient, IOfflineClient, IOfflineHeldClient, IRemoteDashboardClient, IRemoteAccessClient, IProductionClient, IFraudClient, IAntifraudClient, IAttendanceClient, IAdvanceClient, IHardwareBridge, IBusinessReportsClient, ICloudBackupClient, IBackupRestoreClient, ICompanyClient,
    ISystemClient, ISetupClient, IAuthClient, IAdminClient, ICurrenciesClient, IDataResetClient, ITrainingClient, IDeletionClient, IDesignedDocumentsClient, IDigitalPrinterClient, IDisplayAdsClient, IDocumentSeriesClient, IEInvoiceClient, IFiscalDeviceClient, IFreeFormClient, IHeldDocumentClient, IIntegrationsClient, ILabelScaleClient, ILedgerClient, ILicenseClient, IMonitoringClient, ICampaignClient, IPayrollClient, IPrivacyClient, IProductReportsClient, IPromotionsClient, IPurchaseCorrectionClient, IPurchaseReturnClient, ICatalogMasterClient, IPayablesClient, IOnboardingClient, IManualDebtClient, IReportDesignerClient, IRestaurantClient, ICatalogClient, IInventoryClient, ICustomerClient, IPosClient, IReportsClient, ISettingsClient, IDeviceRegisterClient, IStoreClient, ICatalogAdvancedClient, IInventoryAdvancedClient, ICommercialClient, IMessagingClient, ILabelClient, IPosExtrasClient, IRetentionCertificatesClient, ITerminalsClient, ISellersClient, ITaxSettingsClient, ITreasuryClient, ICashConceptsClient, IUpdateClient, IVoidClient, IInventoryVoucherClient, IWaitersClient, IWithholdingClient
{
    // ---------- Empresas ----------
    public async Task<CompanyAdminDto> CreateCompanyAsync(CreateCompanyRequest request, CancellationToken ct = default)
    {
        // Uses the long-running named HttpClient rather than the default one; ReadAsync turns a
        // body that deserializes to null into client.empty_response.
        using var response = await SendCoreAsync(HttpMethod.Post, $"{ApiBasePath}/empresas/admin", request, ct, longRunning: true);
        return await ReadAsync<CompanyAdminDto>(response, ct);
    }

    /// <summary>
    /// Update, start and stop all address the same escaped item path; start and stop send no body,
    /// so the request carries no Content.
    /// </summary>
    public Task<CompanyAdminDto> UpdateCompanyAsync(string code, UpdateCompanyRequest request, CancellationToken ct = default) =>
        SendAsync<CompanyAdminDto>(HttpMethod.Put, Item(code), request, ct);

    public Task<CompanyAdminDto> StartCompanyAsync(string code, CancellationToken ct = default) =>
        SendAsync<CompanyAdminDto>(HttpMethod.Post, Item(code) + "/iniciar", body: null, ct);

    public Task<CompanyAdminDto> StopCompanyAsync(string code, CancellationToken ct = default) =>
        SendAsync<CompanyAdminDto>(HttpMethod.Post, Item(code) + "/detener", body: null, ct);

    public async Task DeleteCompanyAsync(string code, string confirmCode, CancellationToken ct = default)
    {
        // The confirmation code travels escaped in the query string. The response is disposed
        // unread, but a rejected delete still throws, because SendCoreAsync raises ApiException
        // before returning a non-success response.
        using var _ = await SendCoreAsync(HttpMethod.Delete, Item(code) + "?confirmar=" + Uri.EscapeDataString(confirmCode), body: null, ct, longRunning: true);
    }

    /// <summary>
    /// The code is escaped as a single segment, so a code such as "A/B" becomes ".../admin/A%2FB"
    /// instead of adding a path level.
    /// </summary>
    private static string Item(string code) => $"{ApiBasePath}/empresas/admin/{Uri.EscapeDataString(code)}";

    /// <summary>
    /// Only stores the dependencies. The access token and decorator headers are read again on every
    /// send, so changes made after construction apply to the next request.
    /// </summary>
    public LanverexApiClient(IHttpClientFactory factory, IServerEndpoint endpoint, IAccessTokenProvider tokens, IEnumerable<IApiRequestDecorator> decorators)
    {
        HttpClientFactory = factory;
        ServerEndpoint = endpoint;
        AccessTokenProvider = tokens;
        RequestDecorators = decorators;
    }

    /// <summary>Cabeceras que aportan las extensiones de producto a cada petición.</summary>
    private IEnumerable<KeyValuePair<string, string>> ExtraHeaders => RequestDecorators.SelectMany(d => d.Headers);
    // ---------- System ----------
    public Task<ServerInfoDto> GetServerInfoAsync(CancellationToken ct = default) =>
        GetAsync<ServerInfoDto>($"{ApiBasePath}/info", ct);

    public Task<BrandDto> GetBrandAsync(CancellationToken ct = default) =>
        GetAsync<BrandDto>($"{ApiBasePath}/brand", ct);

    /// <summary>
    /// Builds an absolute URL from the configured base without calling the server; the relative
    /// "brand/..." path is not under ApiBasePath and resolves by the usual relative-URI rules.
    /// Throws through RequireBase when no address is set.
    /// </summary>
    public string BrandAssetUrl(string file) => new Uri(RequireBase(), $"brand/{Uri.EscapeDataString(file)}").ToString();

    public async Task<byte[]> GetBrandAssetAsync(string file, CancellationToken ct = default)
    {
        // Same relative brand path as BrandAssetUrl, but fetched through the normal pipeline, so
        // it carries the token and headers; the body is returned as raw bytes, not parsed as JSON.
        using var response = await SendCoreAsync(HttpMethod.Get, $"brand/{Uri.EscapeDataString(file)}", body: null, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    // ---------- Instalación ----------
    public Task<SetupStatusDto> GetStatusAsync(CancellationToken ct = default) =>
        GetAsync<SetupStatusDto>($"{ApiBasePath}/setup", ct);

    /// <summary>
    /// Uses the non-generic SendAsync, so any response body is discarded and only success or
    /// ApiException matters.
    /// </summary>
    public Task CompleteAsync(SetupRequest request, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{ApiBasePath}/setup", request, ct);

    // ---------- Autenticación ----------
    public Task<IReadOnlyList<LoginUserDto>> GetLoginUsersAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<LoginUserDto>>($"{ApiBasePath}/auth/users", ct);

    public Task<SessionDto> LoginWithPinAsync(PinLoginRequest request, CancellationToken ct = default) =>
        SendAsync<SessionDto>(HttpMethod.Post, $"{ApiBasePath}/auth/pin", request, ct);

    public Task<SessionDto> LoginWithFingerprintAsync(FingerprintLoginRequest request, CancellationToken ct = default) =>
        SendAsync<SessionDto>(HttpMethod.Post, $"{ApiBasePath}/auth/fingerprint", request, ct);

    public Task LogoutAsync(LogoutRequest request, CancellationToken ct = default) =>
        SendAsync(HttpMethod.Post, $"{ApiBasePath}/auth/logout", request, ct);

    public Task<SupervisorAuthorizationDto> AuthorizeSupervisorAsync(SupervisorAuthorizationRequest request, CancellationToken ct = default) =>
        SendAsync<SupervisorAuthorizationDto>(HttpMethod.Post, $"{ApiBasePath}/auth/supervisor", request, ct);
    // ---------- Administración ----------
    public Task<IReadOnlyList<UserDto>> GetUsersAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<UserDto>>($"{ApiBasePath}/users", ct);

    public Task<UserDto> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default) =>
        SendAsync<UserDto>(HttpMethod.Post, $"{ApiBasePath}/users", request, ct);

    /// <summary>
    /// The Guid is interpolated with its default hyphenated format, for example
    /// users/3f2504e0-4f89-11d3-9a0c-0305e82c3301.
    /// </summary>
    public Task<UserDto> UpdateUserAsync(Guid id, UpdateUserRequest request, CancellationToken ct = default) =>
        SendAsync<UserDto>(HttpMethod.Put, $"{ApiBasePath}/users/{id}", request, ct);

    public Task<IReadOnlyList<RoleDto>> GetRolesAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<RoleDto>>($"{ApiBasePath}/roles", ct);

    public Task<IReadOnlyList<PermissionDto>> GetPermissionsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<PermissionDto>>($"{ApiBasePath}/permissions", ct);

    public Task<RoleDto> CreateRoleAsync(SaveRoleRequest request, CancellationToken ct = default) =>
        SendAsync<RoleDto>(HttpMethod.Post, $"{ApiBasePath}/roles", request, ct);

    public Task<RoleDto> UpdateRoleAsync(Guid id, SaveRoleRequest request, CancellationToken ct = default) =>
        SendAsync<RoleDto>(HttpMethod.Put, $"{ApiBasePath}/roles/{id}", request, ct);
    // ---------- Auditoría ----------
    public Task<IReadOnlyList<AuditEntryDto>> GetAuditAsync(int take = 200, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<AuditEntryDto>>($"{ApiBasePath}/audit?take={take}", ct);

    /// <summary>
    /// Sends the filter as a JSON body in a POST instead of query parameters and returns one page
    /// of entries.
    /// </summary>
    public Task<PagedResult<AuditEntryDto>> QueryAuditAsync(AuditQuery query, CancellationToken ct = default) =>
        SendAsync<PagedResult<AuditEntryDto>>(HttpMethod.Post, $"{ApiBasePath}/audit/query", query, ct);

    public Task<IReadOnlyList<string>> GetAuditActionsAsync(CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<string>>($"{ApiBasePath}/audit/actions", ct);

    // ---------- Respaldo ----------
    public Task<BackupResultDto> RunBackupAsync(CancellationToken ct = default) =>
        SendAsync<BackupResultDto>(HttpMethod.Post, $"{ApiBasePath}/backup", body: null, ct);

    /// <summary>
    /// Behaves like GetAsync: GET with no body.
    /// </summary>
    public Task<BackupLocationDto> GetBackupLocationAsync(CancellationToken ct = default) =>
        SendAsync<BackupLocationDto>(HttpMethod.Get, $"{ApiBasePath}/backup/location", body: null, ct);

    /// <summary>
    /// A null path leaves out the query entirely; any other value is escaped into ?path=.
    /// </summary>
    public Task<FolderListingDto> BrowseBackupFoldersAsync(string? path, CancellationToken ct = default) =>
        GetAsync<FolderListingDto>($"{ApiBasePath}/backup/folders" + (path is null ? "" : $"?path={Uri.EscapeDataString(path)}"), ct);

    public Task<FolderListingDto> CreateBackupFolderAsync(CreateFolderRequest request, CancellationToken ct = default) =>
        SendAsync<FolderListingDto>(HttpMethod.Post, $"{ApiBasePath}/backup/folders", request, ct);

    /// <summary>
    /// Overwrites the location with PUT and returns the stored value as the server reports it.
    /// </summary>
    public Task<BackupLocationDto> SaveBackupLocationAsync(SaveBackupLocationRequest request, CancellationToken ct = default) =>
        SendAsync<BackupLocationDto>(HttpMethod.Put, $"{ApiBasePath}/backup/location", request, ct);

    // ---------- mapeo de estado ----------
    private static string DefaultMessage(System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.BadRequest => "La solicitud no es válida.",
        System.Net.HttpStatusCode.Unauthorized => "Debe iniciar sesión de nuevo.",
        System.Net.HttpStatusCode.Forbidden => "No tiene permiso para esta acción.",
        System.Net.HttpStatusCode.NotFound => "No se encontró el recurso solicitado.",
        System.Net.HttpStatusCode.Conflict => "La operación entra en conflicto con los datos actuales.",
        System.Net.HttpStatusCode.TooManyRequests => "Demasiados intentos. Espere un momento e intente de nuevo.",
        System.Net.HttpStatusCode.ServiceUnavailable => "El servidor no está disponible en este momento.",
        _ => (int)status >= 500 ? "Error interno del servidor. Intente de nuevo o contacte a soporte." : $"El servidor respondió con un error ({(int)status})."
    };

    /// <summary>
    /// Returns an absolute URL only when the endpoint is configurable and has a base address;
    /// otherwise the relative path comes back unchanged.
    /// </summary>
    private string BrowserUrl(string path)
        => ServerEndpoint.IsConfigurable && ServerEndpoint.BaseAddress is { } b ? new Uri(b, path).ToString() : path;

    private string ImageBrowserUrl(string path)
    {
        // Con un proxy de imágenes configurado, la URL apunta a él.
        var proxy = ServerEndpoint.ImageProxyBase;
        // The proxy is used only when both the proxy base and the server base are set; if either
        // is missing it falls back to BrowserUrl.
        return proxy is not null && ServerEndpoint.BaseAddress is not null ? new Uri(proxy, path).ToString() : BrowserUrl(path);
    }

    /// <summary>
    /// Every request and BrandAssetUrl go through here, so with no address configured they fail
    /// with status 0 and code client.no_server before any network activity.
    /// </summary>
    private Uri RequireBase() =>
        ServerEndpoint.BaseAddress ?? throw new ApiException(0, "client.no_server", "No se ha configurado la dirección del servidor.");

    /// <summary>
    /// GET with a null body, so no Content is attached.
    /// </summary>
    private Task<T> GetAsync<T>(string path, CancellationToken ct) =>
        SendAsync<T>(HttpMethod.Get, path, null, ct);

    /// <summary>
    /// For calls whose reply has no useful body: the response is disposed right after SendCoreAsync
    /// checks its status.
    /// </summary>
    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var _ = await SendCoreAsync(method, path, body, ct);
    }

    /// <summary>
    /// Used where a method calls SendCoreAsync directly to pass longRunning. A body that
    /// deserializes to null becomes client.empty_response carrying the success status, for example
    /// 200.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) =>
        await response.Content.ReadFromJsonAsync<T>(Json, ct)
        ?? throw new ApiException((int)response.StatusCode, "client.empty_response", "El servidor devolvió una respuesta vacía.");

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var response = await SendCoreAsync(method, path, body, ct);
        // Same null check as ReadAsync; the response stays alive through deserialization and is
        // disposed after it.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct)
               ?? throw new ApiException((int)response.StatusCode, "client.empty_response", "El servidor devolvió una respuesta vacía.");
    }

    /// <summary>
    /// longRunning selects a different named HttpClient. authenticated only decides whether a 401
    /// alerts the token provider; the token is attached either way.
    /// </summary>
    private async Task<HttpResponseMessage> SendCoreAsync(HttpMethod method, string path, object? body, CancellationToken ct, bool longRunning = false, bool authenticated = true)
    {
        // The request is disposed when this method exits. The response is separate and, on
        // success, belongs to the caller.
        using var request = new HttpRequestMessage(method, new Uri(RequireBase(), path));
        // Sent on every request, together with whatever headers the decorators supply next.
        request.Headers.Add(ApiVersionHeader, "1");
        // Added without validation, so a decorator can send non-standard values; a key repeated
        // across decorators is appended rather than replaced.
        foreach (var (key, value) in ExtraHeaders) request.Headers.TryAddWithoutValidation(key, value);
        // Read fresh on each call; if the provider has no token, the request goes out without an
        // Authorization header.
        if (AccessTokenProvider.AccessToken is { } token)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = body as HttpContent ?? JsonContent.Create(body, options: Json);

        HttpResponseMessage response;
        try
        {
            // The client comes from the factory on each send, so timeouts and handlers are those
            // set up for the chosen name.
            var client = HttpClientFactory.CreateClient(longRunning ? LongHttpClientName : HttpClientName);
            response = await client.SendAsync(request, ct);
        }
        catch (HttpRequestException e)
        {
            // Transport failures have no HTTP status, so they carry status 0 and the underlying
            // message.
            throw new ApiException(0, "client.unreachable", "No se pudo conectar con el servidor (" + e.Message + ").");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation; the filter keeps a
            // cancellation requested by the caller's token propagating unchanged.
            throw new ApiException(0, "client.timeout", "El servidor no respondió a tiempo.");
        }

        // Returned undisposed; every caller wraps it in using.
        if (response.IsSuccessStatusCode)
            return response;

        // On failure the response is disposed here. After a 401 on an authenticated call where a
        // token was present, OnUnauthorized is skipped only for the two auth paths compared
        // literally. The thrown code falls back to http.{status}, so a bare 404 gives "http.404"
        // with the NotFound message.
        using (response)
        {
            ApiError? error = null;
            // A non-JSON or unreadable error body is ignored and the status is used instead; any
            // other exception from reading still propagates.
            try { error = await response.Content.ReadFromJsonAsync<ApiError>(Json, ct); }
            catch (JsonException) { /* sin cuerpo JSON: usar el estado. */ }
            catch (NotSupportedException) { /* cuerpo no interpretable como error. */ }

            // Una sesión inválida (token anulado o vencido) avisa al proveedor del token,
            // salvo en el inicio de sesión por PIN, en la renovación y en las descargas (authenticated: false).
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && authenticated
                && AccessTokenProvider.AccessToken is not null && path != "api/v1/auth/pin" && path != "api/v1/auth/refresh")
                AccessTokenProvider.OnUnauthorized();

            // Sin mensaje del servidor se usa uno acorde al estado, nunca el código técnico.
            throw new ApiException((int)response.StatusCode, error?.Code ?? $"http.{(int)response.StatusCode}", error?.Message ?? DefaultMessage(response.StatusCode));
        }
    }
    // --- Monedas y tipos de cambio ---

    public Task<CurrenciesOverviewDto> GetCurrenciesAsync(CancellationToken ct = default) =>
        GetAsync<CurrenciesOverviewDto>($"{ApiBasePath}/currencies", ct);

    /// <summary>
    /// A null id creates with POST on the collection; a value updates with PUT on /currencies/{id}.
    /// </summary>
    public Task<CurrencyDto> SaveCurrencyAsync(Guid? id, SaveCurrencyRequest request, CancellationToken ct = default) =>
        id is null
            ? SendAsync<CurrencyDto>(HttpMethod.Post, $"{ApiBasePath}/currencies", request, ct)
            : SendAsync<CurrencyDto>(HttpMethod.Put, $"{ApiBasePath}/currencies/{id}", request, ct);

    /// <summary>
    /// Same create-or-update choice as SaveCurrencyAsync, on the rate-types path.
    /// </summary>
    public Task<ExchangeRateTypeDto> SaveRateTypeAsync(Guid? id, SaveExchangeRateTypeRequest request, CancellationToken ct = default) =>
        id is null
            ? SendAsync<ExchangeRateTypeDto>(HttpMethod.Post, $"{ApiBasePath}/currencies/rate-types", request, ct)
            : SendAsync<ExchangeRateTypeDto>(HttpMethod.Put, $"{ApiBasePath}/currencies/rate-types/{id}", request, ct);

    /// <summary>
    /// The flag picks the final segment: true posts to .../apply, false to .../ignore; the
    /// refreshed currencies overview comes back.
    /// </summary>
    public Task<CurrenciesOverviewDto> ResolveRateProposalAsync(Guid proposalId, bool apply, CancellationToken ct = default) =>
        SendAsync<CurrenciesOverviewDto>(HttpMethod.Post, $"{ApiBasePath}/currencies/proposals/{proposalId}/{(apply ? "apply" : "ignore")}", body: null, ct);

    public Task<CurrenciesOverviewDto> SaveCurrencySettingsAsync(CurrencySettingsDto request, CancellationToken ct = default) =>
        SendAsync<CurrenciesOverviewDto>(HttpMethod.Put, $"{ApiBasePath}/currencies/settings", request, ct);

    /// <summary>
    /// Posts a new rate and returns the rate type it belongs to, not the single rate.
    /// </summary>
    public Task<ExchangeRateTypeDto> SetRateAsync(SetExchangeRateRequest request, CancellationToken ct = default) =>
        SendAsync<ExchangeRateTypeDto>(HttpMethod.Post, $"{ApiBasePath}/currencies/rates", request, ct);

    public Task<IReadOnlyList<ExchangeRateDto>> GetRateHistoryAsync(Guid rateTypeId, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<ExchangeRateDto>>($"{ApiBasePath}/currencies/rate-types/{rateTypeId}/history", ct);

    public Task<PosRatesDto> GetPosRatesAsync(CancellationToken ct = default) =>
        GetAsync<PosRatesDto>($"{ApiBasePath}/pos/rates", ct);

    // Limpieza de datos de prueba -------

    public Task<DataResetOverviewDto> GetDataResetAsync(CancellationToken ct = default) =>
        GetAsync<DataResetOverviewDto>($"{ApiBasePath}/data-reset", ct);

    /// <summary>
    /// Runs the reset on the server and returns its result.
    /// </summary>
    public Task<DataResetResultDto> ResetDataAsync(DataResetRequest request, CancellationToken ct = default) =>
        SendAsync<DataResetResultDto>(HttpMethod.Post, $"{ApiBasePath}/data-reset", request, ct);

    // Período de entrenamiento -------

    public Task<TrainingStatusDto> GetTrainingAsync(CancellationToken ct = default) =>
        GetAsync<TrainingStatusDto>($"{ApiBasePath}/training", ct);

    public Task<TrainingStatusDto> StartTrainingAsync(CancellationToken ct = default) =>
        SendAsync<TrainingStatusDto>(HttpMethod.Post, $"{ApiBasePath}/training/start", body: null, ct);

    /// <summary>
    /// Ending training takes a request body, while starting it sends none.
    /// </summary>
    public Task<TrainingEndResultDto> EndTrainingAsync(EndTrainingRequest request, CancellationToken ct = default) =>
        SendAsync<TrainingEndResultDto>(HttpMethod.Post, $"{ApiBasePath}/training/end", request, ct);

    // Eliminación de maestros -------

    public Task<DeletionCheckDto> CheckDeletionAsync(MasterKind kind, Guid id, CancellationToken ct = default) =>
        GetAsync<DeletionCheckDto>($"{ApiBasePath}/masters/{kind}/{id}/deletion", ct);

    /// <summary>
    /// kind is placed in the path in its string form. moveTo is appended as ?moveTo=… only when it
    /// has a value, so without it no query is sent.
    /// </summary>
    public Task<DeletionResultDto> DeleteMasterAsync(MasterKind kind, Guid id, Guid? moveTo = null, CancellationToken ct = default) =>
        SendAsync<DeletionResultDto>(HttpMethod.Delete, $"{ApiBasePath}/masters/{kind}/{id}{(moveTo is { } m ? $"?moveTo={m}" : "")}", body: null, ct);

    public Task<IReadOnlyList<DeletedRecordDto>> GetDeletedAsync(MasterKind kind, CancellationToken ct = default) =>
        GetAsync<IReadOnlyList<DeletedRecordDto>>($"{ApiBasePath}/masters/{kind}/deleted", ct);

    /// <summary>
    /// Restores a deleted record of the given kind by id with a POST that has no body.
    /// </summary>
    public Task<DeletionResultDto> RestoreMasterAsync(MasterKind kind, Guid id, CancellationToken ct = default) =>
        SendAsync<DeletionResultDto>(HttpMethod.Post, $"{ApiBasePath}/masters/{kind}/{id}/restore", body: null, ct);

    // PDF diseñado -------

    public async Task<byte[]?> GetDesignedDocumentPdfAsync(string kind, Guid id, CancellationToken ct = default)
    {
        // kind is escaped as one path segment; the call uses the normal pipeline, so errors throw
        // ApiException.
        using var response = await SendCoreAsync(HttpMethod.Get, $"{ApiBasePath}/documents/{Uri.EscapeDataString(kind)}/{id}/pdf", body: null, ct);
        // A 204 No Content reply returns null; any other success status returns the body bytes,
        // even if empty.
        return response.StatusCode == System.Net.HttpStatusCode.NoContent ? null : await response.Content.ReadAsByteArrayAsync(ct);
    }

    // Impresión digital -------

    public Task<DigitalPrinterSettingsDto> GetDigitalPrinterSettingsAsync(CancellationToken ct = default) =>
        GetAsync<DigitalPrinterSettingsDto>($"{ApiBasePath}/digital-printer/settings", ct);
}
