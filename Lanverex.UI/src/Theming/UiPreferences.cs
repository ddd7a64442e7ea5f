namespace Lanverex.UI.Theming;

/// <summary>
/// Preferencias de apariencia: el modo claro/oscuro y el tamaño de la letra, leídas y
/// guardadas por medio del almacén de preferencias.
/// </summary>
public sealed class UiPreferences
{
    private readonly IUiPreferenceStore _store;

    /// <summary>Tamaño de la letra más pequeño permitido, en porcentaje (100 es lo normal).</summary>
    public const int MinFontScale = 80;

    /// <summary>
    /// Upper bound for FontScale, in percent. LoadAsync and SetFontScaleAsync both clamp to
    /// 80..150, so a stored or requested 200 becomes 150 and 50 becomes 80.
    /// </summary>
    public const int MaxFontScale = 150;

    public UiPreferences(IUiPreferenceStore store)
    {
        _store = store;
        // Starts at 100 so that a missing or unparseable "font-scale" value leaves normal-size
        // text. Mode keeps the enum's default value until a stored one parses.
        FontScale = 100;
    }

    private bool _loaded;

    public ThemeMode Mode { get; private set; }

    public int FontScale { get; private set; }

    /// <summary>Preferencia de claro/oscuro del sistema operativo (la informa el JS).</summary>
    public bool SystemDark { get; set; }

    /// <summary>
    /// Hay que usar el modo oscuro: el modo lo manda; con modo Automático se sigue el del
    /// sistema operativo.
    /// </summary>
    public bool IsDark => Mode == ThemeMode.Dark || (Mode == ThemeMode.Auto && SystemDark);

    /// <summary>Se levanta cuando cambia alguna preferencia, para redibujar.</summary>
    public event Action? Changed;

    /// <summary>Lee las preferencias guardadas (una sola vez); si fallan, ni modo.</summary>
    public async Task LoadAsync()
    {
        if (_loaded) return;
        // The flag is set before the first await. A second call made while the first is still
        // reading returns at once, and a load that threw is never retried.
        _loaded = true;
        try
        {
            string? mode = await _store.GetAsync("theme");
            // A null or unrecognised value leaves Mode as it was. The two keys are read
            // independently, so a bad theme value does not stop the font scale from loading.
            if (Enum.TryParse<ThemeMode>(mode, out ThemeMode parsedMode))
            {
                Mode = parsedMode;
            }

            string? scale = await _store.GetAsync("font-scale");
            if (int.TryParse(scale, out int parsedScale))
            {
                FontScale = Math.Clamp(parsedScale, MinFontScale, MaxFontScale);
            }

            // Raised once, after both keys are read. If the store throws, Changed is not raised,
            // and any value parsed before the failure is kept.
            Changed?.Invoke();
        }
        catch (Exception)
        {
            // Sin preferencias guardadas: se usan los valores por defecto.
        }
    }

    public async Task SetModeAsync(ThemeMode mode)
    {
        Mode = mode;
        // The new value is applied and announced before saving. The screen changes even when the
        // save fails, because SaveAsync swallows the store's exception.
        Changed?.Invoke();
        await SaveAsync("theme", mode.ToString());
    }

    /// <summary>Automático → Claro → Oscuro → (de nuevo) Automático.</summary>
    public async Task CycleModeAsync()
    {
        // Any mode other than Auto or Light, Dark included, goes back to Auto.
        ThemeMode next = Mode switch
        {
            ThemeMode.Auto => ThemeMode.Light,
            ThemeMode.Light => ThemeMode.Dark,
            _ => ThemeMode.Auto,
        };
        await SetModeAsync(next);
    }

    public async Task SetFontScaleAsync(int percent)
    {
        FontScale = Math.Clamp(percent, MinFontScale, MaxFontScale);
        Changed?.Invoke();
        await SaveAsync("font-scale", FontScale.ToString());
    }

    /// <summary>El sistema operativo cambió a claro o a oscuro (con modo Automático).</summary>
    public void NotifySystemDark(bool dark)
    {
        // Repeated reports of the same system setting raise no Changed, so they cause no redraw.
        if (SystemDark == dark) return;
        SystemDark = dark;
        Changed?.Invoke();
    }

    private async Task SaveAsync(string key, string value)
    {
        try
        {
            await _store.SetAsync(key, value);
        }
        catch (Exception)
        {
            // El cambio ya se vio en pantalla.
        }
    }
}
