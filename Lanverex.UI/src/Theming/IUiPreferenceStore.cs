namespace Lanverex.UI.Theming;

/// <summary>
/// Persiste preferencias de UI <b>locales al equipo</b> (rol de la estación, escala de letra,
/// caché de los activos de marca, etc.).
/// Cada plataforma registra su propia implementación.
/// </summary>
public interface IUiPreferenceStore
{
    /// <summary>
    /// BrandState treats a null or empty result as no stored value.
    /// </summary>
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
}

/// <summary>Implementación en memoria (pruebas y previsualización sin persistencia).</summary>
public sealed class InMemoryPreferenceStore : IUiPreferenceStore
{
    /// <summary>
    /// Per instance and lost when the process ends.
    /// </summary>
    private readonly Dictionary<string, string> _values = new();
    /// <summary>
    /// Returns null for an unknown key.
    /// </summary>
    public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
    /// <summary>
    /// Replaces any earlier value for the key.
    /// </summary>
    public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
}
