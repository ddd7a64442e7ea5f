namespace Lanverex.Contracts;

public interface IServerEndpoint
{
    Uri BaseAddress { get; }

    bool IsConfigurable { get; }

    void Set(Uri baseAddress);

    Uri? AlternateAddress => null;

    /// <summary>The server's per-instance id, or null for legacy/no-identity implementors.</summary>
    string? ServerId => null;

    /// <summary>The server's display name, or null when not known.</summary>
    string? ServerName => null;

    /// <summary>
    /// The default keeps only the base address. The alternate address, id and name are dropped
    /// unless an implementor overrides this.
    /// </summary>
    void Remember(Uri baseAddress, Uri? alternate, string? serverId, string? serverName)
        => Set(baseAddress);

    void SetIdentity(string? serverId, string? serverName)
    {
    }

    /// <summary>
    /// The default does nothing, so BaseAddress stays unchanged.
    /// </summary>
    void SwapAddresses()
    {
    }

    string? PendingSetupCode => null;

    void SetPendingSetupCode(string code)
    {
    }

    Uri? ImageProxyBase => null;

    IReadOnlyList<SavedServer> SavedServers => Array.Empty<SavedServer>();

    void ForgetServer(Uri address)
    {
    }
}
