namespace Lanverex.Application.Abstractions;

/// <summary>The addresses the workstations reach the server at.</summary>
/// <remarks>Crosses a process boundary — the server over a Unix socket or inside Postgres reports the auto-assigned
/// ports that neither appear in settings.json nor answer /health.</remarks>
public interface IServerAddresses
{
    /// <summary>
    /// ListensOnLan defaults to true, so an implementer whose database can run without server
    /// networking must override it alongside this list.
    /// </summary>
    IReadOnlyList<string> LanUrls();

    /// <summary>False → the packaged database runs with --no-server-network and nothing is reachable from other devices.
    /// Settings returns a message, not an answer to "the server is up?" — on SQL Server and Oracle that requires a connection.</summary>
    bool ListensOnLan() => true;
}
