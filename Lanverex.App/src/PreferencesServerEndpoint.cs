using System.Text.Json;
using Lanverex.App.Desktop;
using Lanverex.Contracts;

namespace Lanverex.App;

/// <summary>
/// The single place that decides where this window talks to. An environment override wins (handy for development and
/// for kiosks provisioned by script), otherwise the user picks the terminal's server from the login screen and the choice
/// is kept per Windows user.
/// </summary>
public sealed class PreferencesServerEndpoint : IServerEndpoint
{
    private const string Key = "lanverex.server";
    private const string AlternateKey = "lanverex.server.alt";
    private const string IdKey = "lanverex.server.id";
    private const string NameKey = "lanverex.server.name";
    private const string InstallKey = "lanverex.server.install";
    private const string SetupCodeKey = "lanverex.server.setup_code";
    private const string SavedKey = "lanverex.servers";
    private const int MaxSaved = 30;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for the saved-server list.
    /// </summary>
    private static readonly JsonSerializerOptions SavedJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This flag is per instance, so the installer manifest is read at most once per endpoint
    /// object, on the first BaseAddress read.
    /// </summary>
    private bool _installChecked;

    /// <summary>Where the product image proxy answers.</summary>
    public Uri ImageProxyBase => ServerImageProxy.Origin;

    public Uri BaseAddress
    {
        get
        {
            // The override is never written to preferences, so removing the variable brings back
            // the stored choice.
            string overridden = Environment.GetEnvironmentVariable("LANVEREX_SERVER");
            if (!string.IsNullOrEmpty(overridden) && Uri.TryCreate(overridden, UriKind.Absolute, out Uri overridden1))
            {
                return overridden1;
            }

            // The installer's manifest only names the server that issued the install code: apply it once — on first use —
            // so a change the user makes afterwards is not written over. A new install changes the build id and re-applies.
            if (!_installChecked)
            {
                _installChecked = true;
                AdoptInstallerAddress();
            }

            // Null until a server has been chosen or adopted, or when the stored text is not an
            // absolute URI.
            string stored = Preferences.Default.Get<string>(Key, null);
            return !string.IsNullOrEmpty(stored) && Uri.TryCreate(stored, UriKind.Absolute, out Uri uri)
                ? uri
                : null;
        }
    }

    public bool IsConfigurable => true;

    public void Set(Uri baseAddress)
    {
        Uri normalized = new UriBuilder(baseAddress) { Path = "/" }.Uri;
        Preferences.Default.Set(Key, normalized.ToString());
    }

    public Uri AlternateAddress
    {
        get
        {
            string stored = Preferences.Default.Get<string>(AlternateKey, null);
            return !string.IsNullOrEmpty(stored) && Uri.TryCreate(stored, UriKind.Absolute, out Uri uri) ? uri : null;
        }
    }

    public string ServerId => Preferences.Default.Get<string>(IdKey, null);

    public string ServerName => Preferences.Default.Get<string>(NameKey, null);

    /// <summary>
    /// Address, failover peer and identity are stored together. A null alternate clears any earlier
    /// peer, so it cannot keep pointing at the previous server.
    /// </summary>
    public void Remember(Uri baseAddress, Uri alternate, string serverId, string serverName)
    {
        Set(baseAddress);
        if (alternate is not null)
        {
            Preferences.Default.Set(AlternateKey, new UriBuilder(alternate) { Path = "/" }.Uri.ToString());
        }
        else
        {
            Preferences.Default.Remove(AlternateKey);
        }

        SetIdentity(serverId, serverName);
    }

    public void SetIdentity(string serverId, string serverName)
    {
        if (!string.IsNullOrEmpty(serverId))
        {
            Preferences.Default.Set(IdKey, serverId);
        }
        else
        {
            Preferences.Default.Remove(IdKey);
        }

        if (!string.IsNullOrEmpty(serverName))
        {
            Preferences.Default.Set(NameKey, serverName);
        }
        else
        {
            Preferences.Default.Remove(NameKey);
        }

        // Identity is confirmed by the server itself (install or login), so it is also where the "servers I have been to"
        // record gets its truth — picking the label and address ourselves would just repeat what BaseAddress already says.
        Uri active = BaseAddressFromPreferences();
        if (active is not null)
        {
            Save(active, serverId, serverName);
        }
    }

    /// <summary>
    /// Entries come newest first. A corrupt list reads as empty instead of failing, and the next
    /// save overwrites it.
    /// </summary>
    public IReadOnlyList<SavedServer> SavedServers
    {
        get
        {
            try
            {
                string stored = Preferences.Default.Get<string>(SavedKey, null);
                return string.IsNullOrEmpty(stored)
                    ? []
                    : (JsonSerializer.Deserialize<List<SavedServer>>(stored, SavedJson) ?? [])
                        .OrderByDescending(s => s.LastUsedUtc)
                        .ToList();
            }
            catch (JsonException)
            {
                return [];
            }
        }
    }

    public void ForgetServer(Uri address)
    {
        List<SavedServer> list = SavedServers.Where(s => !SameServer(s.Address, address)).ToList();
        Preferences.Default.Set(SavedKey, JsonSerializer.Serialize(list, SavedJson));
    }

    private void Save(Uri address, string serverId, string serverName)
    {
        // Entries match by scheme, host and port only, so saving a known server moves it to the
        // front instead of duplicating it. At most MaxSaved (30) entries are kept; the oldest drop
        // off.
        List<SavedServer> list = SavedServers.Where(s => !SameServer(s.Address, address)).ToList();
        list.Insert(0, new SavedServer(
            !string.IsNullOrEmpty(serverName) ? serverName : address.Authority, address, serverId, DateTime.UtcNow));
        Preferences.Default.Set(SavedKey, JsonSerializer.Serialize(list.Take(MaxSaved).ToList(), SavedJson));
    }

    public string PendingSetupCode => Preferences.Default.Get<string>(SetupCodeKey, null);

    public void SetPendingSetupCode(string code)
    {
        if (!string.IsNullOrEmpty(code))
        {
            Preferences.Default.Set(SetupCodeKey, code.Trim());
        }
        else
        {
            Preferences.Default.Remove(SetupCodeKey);
        }
    }

    /// <summary>
    /// The failover address becomes the active one and the old active one becomes the alternate.
    /// Nothing changes unless both are known.
    /// </summary>
    public void SwapAddresses()
    {
        Uri active = BaseAddress;
        Uri alternate = AlternateAddress;
        if (active is null || alternate is null)
        {
            return;
        }

        Set(alternate);
        Preferences.Default.Set(AlternateKey, active.ToString());
    }

    private static Uri BaseAddressFromPreferences()
    {
        string stored = Preferences.Default.Get<string>(Key, null);
        return !string.IsNullOrEmpty(stored) && Uri.TryCreate(stored, UriKind.Absolute, out Uri uri) ? uri : null;
    }

    private static bool SameServer(Uri a, Uri b) =>
        Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    private void AdoptInstallerAddress()
    {
        InstalledClientConfig config = InstalledClientConfig.Read();
        // This is skipped when this install id was already applied and an address is stored. A new
        // id, or a removed address, applies the manifest again.
        if (config is null || (Preferences.Default.Get<string>(InstallKey, null) == config.InstallId && Preferences.Default.ContainsKey(Key)))
        {
            return;
        }

        Preferences.Default.Set(InstallKey, config.InstallId);
        if (string.IsNullOrEmpty(config.ServerUrl) || !Uri.TryCreate(config.ServerUrl, UriKind.Absolute, out Uri address))
        {
            return;
        }

        // A different server than the one this terminal pointed at makes its failover peer a guess at the wrong address.
        Uri current = BaseAddressFromPreferences();
        if (current is null || !SameServer(current, address))
        {
            Preferences.Default.Remove(AlternateKey);
        }

        Set(address);
    }
}
