/*
 * Keeps the sales screen settings for one workstation. It reads them once from the preference
 * store and writes them back whenever they are replaced. Subscribers to `Changed` are notified
 * whenever `Settings` is replaced.
 */
using System.Text.Json;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Pos;

/// <summary>
/// The desk's own way of working, remembered per workstation like the printer and the appearance.
/// </summary>
public sealed class PosView
{
    private const string Key = "pos.view";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IUiPreferenceStore _store;

    public PosView(IUiPreferenceStore store)
    {
        _store = store;
        Settings = new PosViewSettings();
    }

    public PosViewSettings Settings { get; private set; }

    public event Action? Changed;

    private bool _loaded;

    public async Task LoadAsync()
    {
        // The flag is set before the await, so a second call returns at once, and a failed load is
        // never retried.
        if (_loaded) return;
        _loaded = true;
        try
        {
            var raw = await _store.GetAsync(Key);
            if (!string.IsNullOrEmpty(raw))
            {
                var saved = JsonSerializer.Deserialize<PosViewSettings>(raw, Json);
                if (saved is not null) Settings = saved;
            }
            // Raised after every completed read, even when nothing was saved.
            Changed?.Invoke();
        }
        catch { /* keep the layout already chosen */ }
    }

    public async Task SetAsync(PosViewSettings settings)
    {
        // The new settings take effect and are announced before they are stored; a store failure
        // is ignored, so they then last only for this session.
        Settings = settings;
        Changed?.Invoke();
        try { await _store.SetAsync(Key, JsonSerializer.Serialize(settings, Json)); }
        catch { }
    }
}
