using System.Net;
using System.Net.Sockets;
using Lanverex.Contracts;

namespace Lanverex.UI.Pos;

public static class CustomerDisplayAddress
{
    /// <summary>
    /// El navegador sabe a qué dirección llamar. Una aplicación nativa sólo
    /// sabe el servidor donde está: ese es el origen de su llamada por red.
    /// Una IP sin origen que la pantalla pueda usar no sirve para abrir el
    /// visor de esta máquina; en ese caso se recurre a la otra dirección.
    /// </summary>
    public static Uri? Build(Uri? pageBase, Uri? server, bool nativeApp, Guid registerId)
    {
        // A native app prefers the server address and a browser prefers the page base; each falls
        // back to the other.
        var preferred = nativeApp ? server : pageBase;
        var second = nativeApp ? pageBase : server;
        var local = Usable(preferred) ? preferred : Usable(second) ? second : null;
        if (local is null)
            return null;

        var root = new UriBuilder(local.Scheme, local.Host, local.Port,
            local.AbsolutePath.EndsWith('/') ? local.AbsolutePath : local.AbsolutePath + "/").Uri;
        return new Uri(root, $"visor?caja={registerId}");
    }

    private static bool Usable(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri)
            return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        var host = uri.Host;
        // "+" and "*" are bind-all wildcards, not hosts another screen can reach.
        if (host == "" || host == "+" || host == "*")
            return false;
        // IPv6 hosts come in brackets, which must be trimmed before parsing.
        if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address))
        {
            if (address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.IPv6None))
                return false;
            // 0.0.0.0/8 es "esta máquina", no una dirección a la que ir.
            if (address.AddressFamily == AddressFamily.InterNetwork && address.GetAddressBytes()[0] == 0)
                return false;
        }
        return true;
    }
}
