using System.Text.Json;
using Lanverex.Contracts;
using Lanverex.UI.Theming;

namespace Lanverex.UI;

/// <summary>
/// Marca e identidad visual de la aplicación (nunca del tenant: vive en la BD de la instancia).
///
/// La marca se pide al responsable. Si está apuntada a un responsable configurable, los activos
/// (logo, ícono, favicon) se embeben como data-URI y se guardan en la caché de preferencias.
/// Así la marca sigue visible aunque el responsable no responda. Sin responsable configurable
/// se sirven los activos por defecto empaquetados en <c>brand/</c>.
/// </summary>
public sealed class BrandState
{
    /// <summary>Caché de los activos de marca: sin ella, si el responsable no responde,
    /// desaparecería el logotipo.</summary>
    private const string CacheKey = "brand.assets";

    /// <summary>
    /// Filled only from the stored cache after a failed load; the URL properties use them while
    /// Brand is null.
    /// </summary>
    private string? _cachedLogo, _cachedIcon, _cachedFavicon;
    private bool _cachedLogoWide;
    public BrandState(ISystemClient system, IServerEndpoint endpoint, IUiPreferenceStore store)
    {
        _system = system; _endpoint = endpoint; _store = store;
        // File names are matched ignoring case, so "Logo.SVG" and "logo.svg" map to the same
        // embedded entry.
        _embedded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    // Identidad mientras no llega la de la instancia: gris y neutra, sin los
    // colores de ninguna marca comercial.
    private static readonly BrandDto Offline = new()
    {
        Id = "offline", ProductName = "",
        Manufacturer = "",
        Light = new BrandTheme
        {
            Primary = "#3f4752", Background = "#eceef1", Border = "#d3d7dd",
        },
        Dark = new BrandTheme
        {
            Primary = "#a3a9b2", OnPrimary = "#111214", Background = "#111214", Surface = "#1a1b1e",
            Text = "#e6e7ea", TextMuted = "#9097a1", Border = "#2c2e33",
            Warning = "#e0a458",
        },
    };

    /// <summary>
    /// Null until a load succeeds; ReloadAsync sets it back to null.
    /// </summary>
    public BrandDto? Brand { get; private set; }

    /// <summary>Motivo del último fallo al cargar la marca (null si cargó bien).</summary>
    public string? Error { get; private set; }

    public event Action? Changed;
    private readonly ISystemClient _system;
    private readonly IServerEndpoint _endpoint;
    private readonly IUiPreferenceStore _store;

    public string ProductName => Brand?.ProductName ?? string.Empty;

    /// <summary>
    /// Never null: before a brand arrives the grey Offline identity is used for theming.
    /// </summary>
    public BrandDto ThemeBrand => Brand ?? Offline;

    public Task EnsureLoadedAsync()
    {
        // With no base address there is nothing to ask, so Brand stays null. Concurrent callers
        // share the one in-flight task.
        if (Brand != null || _endpoint.BaseAddress is null) return Task.CompletedTask;
        return _loading ??= LoadAsync();
    }

    // CancellationToken.None a propósito: cada componente que apunta al responsable
    // llama a EnsureLoadedAsync, y con el token de navegación la carga (y su fallo)
    // se repetirían en cada pantalla.
    private async Task LoadAsync()
    {
        try
        {
            var b = await _system.GetBrandAsync();
            Brand = b;
            Error = null;

            // Estando apuntados a un responsable, embebemos los activos de marca
            // dentro de la respuesta estática (data:): si el archivo llegaba por una
            // URL aparte y tardaba o fallaba, el icono de la app se quedaba sin imagen
            // hasta recargar, aunque el archivo existiera.
            if (_endpoint.IsConfigurable)
            {
                // Cleared first so assets of a previous brand don't survive a reload.
                _embedded.Clear();
                // Logo and favicon fall back to default names; the icon has none and is skipped
                // when empty. Distinct avoids fetching the same file twice when names coincide.
                foreach (var f in new[] { b.LogoFile ?? "logo.svg", IconFile ?? "", b.FaviconFile ?? "favicon.svg" }.Where(f => f.Length > 0).Distinct())
                {
                    try
                    {
                        // Files are fetched one at a time; a failed one leaves no entry, so Asset
                        // falls back to the API URL.
                        var bytes = await _system.GetBrandAssetAsync(f);
                        _embedded[f] = "data:" + MimeOf(f) + ";base64," + Convert.ToBase64String(bytes);
                    }
                    catch (ApiException) { /* activo ausente: se pide por URL */ }
                }
                // El logo y el ícono se guardan en la caché de preferencias: el
                // responsable a veces está caído y la caché evita quedarse sin marca.
                await SaveCacheAsync(b.LogoFile ?? "logo.svg", IconFile, b.FaviconFile ?? "favicon.svg");
            }
            // Raised after embedding so listeners already see the data URIs.
            Changed?.Invoke();
        }
        catch (ApiException ex)
        {
            // Sin respuesta del responsable, la caché aún puede dar la marca.
            Error = ex.Message;
            // Clearing the task lets the next EnsureLoadedAsync retry; after a success Brand
            // short-circuits instead.
            _loading = null;
            // Changed is raised only when the cache actually yielded assets.
            if (_endpoint.IsConfigurable && await LoadCacheAsync()) Changed?.Invoke();
        }
    }

    private async Task SaveCacheAsync(string logo, string? icon, string favicon)
    {
        // Nothing embedded means every asset failed; skipping keeps an earlier good cache from
        // being overwritten with an empty one.
        if (_embedded.Count == 0) return;
        try
        {
            await _store.SetAsync(CacheKey, JsonSerializer.Serialize(new AssetCache(logo, favicon,
                new Dictionary<string, string>(_embedded), icon, Brand?.LogoIsWide ?? false)));
        }
        catch (Exception) { /* caché sin guardar: se reintenta en la próxima carga */ }
    }

    private async Task<bool> LoadCacheAsync()
    {
        // Assets already in memory from an earlier load this session win over the stored copy; the
        // cached names are then left unchanged.
        if (_embedded.Count > 0) return true;      // ya en memoria desde la respuesta parcial
        try
        {
            var raw = await _store.GetAsync(CacheKey);
            // Missing, empty or JSON "null" counts as a miss; malformed JSON throws and is caught
            // below.
            if (string.IsNullOrEmpty(raw) || JsonSerializer.Deserialize<AssetCache>(raw) is not { } cache) return false;
            foreach (var (f, uri) in cache.Files) _embedded[f] = uri;
            (_cachedLogo, _cachedIcon, _cachedFavicon, _cachedLogoWide) = (cache.Logo, cache.Icon, cache.Favicon, cache.LogoIsWide);
            // A cache holding no files is treated as a miss.
            return _embedded.Count > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Vuelve a cargar (tras alta/reset por API).</summary>
    public Task ReloadAsync() { Brand = null; _loading = null; return EnsureLoadedAsync(); }

    /// <summary>URL de un activo de marca.
    ///
    ///   • Sin responsable configurable: el activo empaquetado local (brand/), con la versión
    ///     del ensamblado para romper la caché del navegador.
    ///   • Con responsable: el data-URI embebido si se cargó; si no, la URL de la API.
    /// </summary>
    public string Asset(string file)
    {
        if (!_endpoint.IsConfigurable) return $"brand/{Uri.EscapeDataString(file)}?v={AssetVersion}";
        return _embedded.TryGetValue(file, out var uri) ? uri : _system.BrandAssetUrl(file);
    }

    /// <summary>
    /// The extension is lowercased so ".PNG" matches; unknown types become
    /// application/octet-stream.
    /// </summary>
    private static string MimeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".svg" => "image/svg+xml", ".png" => "image/png", ".webp" => "image/webp",
        ".ico" => "image/x-icon", ".jpg" or ".jpeg" => "image/jpeg",
        _ => "application/octet-stream",
    };

    /// <summary>Versión de los activos por defecto: cambia con cada build y rompe la caché del
    /// WebView/navegador cuando se cambia el logo o la paleta en wwwroot/brand/default.</summary>
    private static readonly string AssetVersion =
        Uri.EscapeDataString(typeof(BrandState).Assembly.GetName().Version?.ToString() ?? "1");

    private Task? _loading;
    private readonly Dictionary<string, string> _embedded;
    /// <summary>
    /// Icon and LogoIsWide have defaults, so cached JSON without them still deserializes as null
    /// and false.
    /// </summary>
    private sealed record AssetCache(string Logo, string Favicon, Dictionary<string, string> Files,
        string? Icon = null, bool LogoIsWide = false);

    /// <summary>
    /// A blank product name shows a generic label here, while ProductName returns an empty string.
    /// </summary>
    public string AppName => string.IsNullOrWhiteSpace(Brand?.ProductName) ? "la aplicación" : Brand.ProductName;
    /// <summary>
    /// Order: loaded brand, then the name from the cache, then the default file.
    /// </summary>
    public string LogoUrl => Asset(Brand?.LogoFile ?? _cachedLogo ?? "logo.svg");
    public string FaviconUrl => Asset(Brand?.FaviconFile ?? _cachedFavicon ?? "favicon.svg");

    /// <summary>Ícono del mosaico de la app. Sin ícono, o sin ícono embebido
    /// estando apuntados a un responsable, cae al logo en lugar de pedir un archivo que no está.</summary>
    public string IconUrl
    {
        get
        {
            var f = IconFile;
            // With a configurable server the icon is never requested by URL: if it wasn't
            // embedded, the logo is shown instead.
            return f is not { Length: > 0 } || (_endpoint.IsConfigurable && !_embedded.ContainsKey(f))
                ? LogoUrl
                : Asset(f);
        }
    }

    /// <summary>Clase CSS del logo: sin marca cargada se usa la última vez vista.</summary>
    public string LogoClass => (Brand?.LogoIsWide ?? (Brand is null && _cachedLogoWide))
        ? "nx-logo nx-logo-wide" : "nx-logo";

    /// <summary>null: sin ícono.</summary>
    private string? IconFile => Brand is { } b
        ? (string.IsNullOrWhiteSpace(b.IconFile) ? null : b.IconFile)
        : _cachedIcon;
}
