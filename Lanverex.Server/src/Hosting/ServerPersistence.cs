using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;
using Microsoft.Extensions.Hosting;
using Lanverex.Contracts;
using Lanverex.Application.Abstractions;
using Lanverex.UI;
using Lanverex.UI.Theming;
namespace Lanverex.Server.Hosting;
/// <summary>
/// Keeps the login in the browser's session storage, encrypted by ASP.NET Core data protection. A
/// null session is how a logout clears it.
/// </summary>
public sealed class BrowserSessionPersistence(ProtectedSessionStorage storage) : ISessionPersistence
{
    private const string Key = "nx.session";
    public async Task SaveAsync(SessionDto? session)
    {
        if (session is null) await storage.DeleteAsync(Key);
        else await storage.SetAsync(Key, session);
    }
    public async Task<SessionDto?> LoadAsync()
    {
        try
        {
            // Data protected with other keys throws a CryptographicException rather than returning
            // Success false.
            var result = await storage.GetAsync<SessionDto>(Key);
            return result.Success ? result.Value : null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A login stored with another instance's secret keys: discard it.
            await storage.DeleteAsync(Key);
            return null;
        }
    }
}
/// <summary>
/// The personal preference — a provider, a printer, a width — kept in the browser's local storage.
/// </summary>
public sealed class BrowserPreferenceStore(ProtectedLocalStorage storage) : IUiPreferenceStore
{
    /// <summary>
    /// The prefix keeps preferences apart from other entries in the same local storage. Key
    /// "printer" is stored as "nx.pref.printer".
    /// </summary>
    private const string Prefix = "nx.pref.";
    public async Task<string?> GetAsync(string key)
    {
        try
        {
            var result = await storage.GetAsync<string>(Prefix + key);
            return result.Success ? result.Value : null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // When the data no longer opens, the preference becomes the default instead of a
            // fault on every later visit.
            await storage.DeleteAsync(Prefix + key);
            return null;
        }
    }
    public Task SetAsync(string key, string value) => storage.SetAsync(Prefix + key, value).AsTask();
}
