using Microsoft.Extensions.Options;
using Lanverex.Application.Abstractions;
namespace Lanverex.Server.Hosting;
// What a client learns about the cloud machine: on a cloud server the machine's name is
// replaced by a generic label; a LAN server, whose machine belongs to the tenant, keeps
// telling the truth.
public sealed class CloudHostPrivacy(Microsoft.Extensions.Options.IOptions<ServerOptions> server): IHostPrivacy
{
    public const string WebTerminal = "Navegador web";
    public const string CloudServer = "Servidor en la nube";
    private readonly bool _cloud = server.Value.IsCloud;
    private readonly string _machine = Environment.MachineName;
    /// <summary>
    /// Replaces the name of the machine — the whole text, or the web terminal 'WEB@' plus the
    /// machine name — and nothing else.
    /// </summary>
    public string Hide(string? text)
    {
        // Off the cloud, or for null or empty text, the input comes back unchanged.
        if (!_cloud || string.IsNullOrEmpty(text)) return text;
        if (text.Trim().Equals(_machine, StringComparison.OrdinalIgnoreCase)) return CloudServer;
        // With machine "VM01", " vm01 " becomes the cloud label, and "Sold at WEB@vm01" becomes
        // "Sold at Navegador web".
        return text.Replace("WEB@" + _machine, WebTerminal, StringComparison.OrdinalIgnoreCase);
    }
}
