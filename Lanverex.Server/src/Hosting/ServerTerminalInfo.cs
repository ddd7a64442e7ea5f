using Microsoft.Extensions.Options;
using Lanverex.Contracts;
namespace Lanverex.Server.Hosting;
/// <summary>
/// The terminal a web server posts as. In the cloud it is a generic web terminal instead of
/// the provider's machine name; everywhere else it is 'WEB@' plus the machine's name.
/// </summary>
public sealed class ServerTerminalInfo : ITerminalInfo
{
    public ServerTerminalInfo(IOptions<ServerOptions> server)
    {
        // Uses the same label CloudHostPrivacy substitutes, so cloud terminals read alike whether
        // named here or hidden there.
        TerminalName = server.Value.IsCloud
            ? CloudHostPrivacy.WebTerminal
            : "WEB@" + Environment.MachineName;
    }
    public string TerminalName { get; }
    public string Platform => "Web";
}
