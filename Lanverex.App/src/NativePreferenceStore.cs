using Lanverex.UI.Theming;

namespace Lanverex.App;

/// <summary>Theme and toggles: UI state kept in Preferences, so never away from the server-origin slice.</summary>
public sealed class NativePreferenceStore : IUiPreferenceStore
{
    /// <summary>
    /// The nx. prefix keeps UI keys apart from the lanverex.server keys in the same store. A missing
    /// key yields null.
    /// </summary>
    public Task<string> GetAsync(string key) => Task.FromResult<string>(Preferences.Default.Get<string>("nx." + key, null));

    public Task SetAsync(string key, string value)
    {
        Preferences.Default.Set("nx." + key, value);
        return Task.CompletedTask;
    }
}
