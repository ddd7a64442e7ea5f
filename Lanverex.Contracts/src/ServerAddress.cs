using System.Net;
using System.Net.Sockets;

namespace Lanverex.Contracts;

/// <summary>
/// Cómo aparece el servidor ante los equipos.
///
/// Por defecto el puerto es 5080. 80 y 443 quedan libres para un cliente que
/// publique el servidor detrás de su propio IIS o nginx, pero NUNCA se adivinan:
/// si alguien escribe una dirección sin puerto detrás de un proxy en ruta,
/// adivinar 80 caería en el IIS del cliente y no en Lanverex.
///
/// El coste: detrás de un proxy, una dirección sin puerto escrito no conecta
/// aunque el servidor responda. Pero fallar a la vista es mejor que conectar a
/// la web del dueño.
/// </summary>
public static class ServerAddress
{
    /// <summary>Puerto por defecto del servidor.</summary>
    public const int DefaultPort = 5080;

    /// <summary>
    /// Raíz pública de las tiendas en la nube. Una tienda se llama
    /// <c>{slug}.lanverex.com</c>.
    /// </summary>
    public const string CloudDomain = "lanverex.com";

    /// <summary>
    /// Servidor público de demostración ("probar sin comprar"). No es para datos
    /// reales.
    /// </summary>
    public const string PublicDemoUrl = "https://demo.lanverex.com/";

    /// <summary>
    /// Normaliza lo que escribe una persona en la caja "Dirección del servidor".
    ///
    /// • Añade https:// si no hay esquema y el host es de la nube; si no, http://.
    /// • Con http y sin puerto escrito añade el puerto por defecto; nunca se
    ///   adivina el 80.
    /// • Deja la ruta en "/" y quita la consulta y el fragmento.
    ///
    /// Devuelve false si no es una dirección http o https razonable.
    /// </summary>
    public static bool TryParse(string input, out Uri address)
    {
        // On failure this is left null, so callers must check the return value before using it.
        address = null!;
        // Null and blank input both end up empty and are rejected.
        var text = input?.Trim() ?? "";
        if (text.Length == 0) return false;

        // A scheme other than http or https still counts as written here and is rejected by the
        // check below.
        if (!text.Contains("://"))
            text = (IsCloudHost(text) ? "https://" : "http://") + text;

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https")
            || uri.Host.Length == 0)
            return false;

        var builder = new UriBuilder(uri) { Path = "/", Query = "", Fragment = "" };

        // Uri fills in 80 for http, so "host" and "host:80" can't be told apart on the parsed
        // value. The typed text is checked instead, so a written 80 is kept.
        if (uri.Scheme == "http" && !HasExplicitPort(text))
            builder.Port = DefaultPort;

        address = builder.Uri;
        return true;
    }

    /// <summary>
    /// ¿El host es de la nube (<c>x.lanverex.com</c>)?
    ///
    /// Una tienda de la nube va siempre por https, así que sin esquema se le
    /// pone https:// y no el puerto por defecto.
    /// </summary>
    /// <remarks>
    /// Con un puerto escrito no se trata como de la nube: se respeta lo que
    /// alguien escribió.
    /// </remarks>
    private static bool IsCloudHost(string text)
    {
        // Everything before the first path, query or fragment mark, with any written port still
        // attached.
        var host = text.Split( '/', '?', '#' )[ 0 ];
        return !HasExplicitPort("x://" + host)
            && host.EndsWith("." + CloudDomain, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Cómo se enseña la dirección en la interfaz: host y puerto; con https,
    /// también el esquema.
    /// </summary>
    public static string Display(Uri address)
        => address.Scheme == "https"
            ? address.GetLeftPart(UriPartial.Authority)
            : address.Authority;

    private static bool HasExplicitPort(string text)
    {
        var rest = text[ (text.IndexOf("://", StringComparison.Ordinal) + 3).. ];
        var slash = rest.IndexOfAny(new[] { '/', '?', '#' });
        if (slash >= 0) rest = rest[ ..slash ];

        var v6end = rest.StartsWith('[') ? rest.IndexOf(']') : -1;
        // Colons inside IPv6 brackets are skipped. "[::1]" has no port, "[::1]:80" and "host:80"
        // do.
        return rest.IndexOf(':', Math.Max(v6end, 0)) > v6end;
    }

    /// <summary>
    /// De qué red es una dirección IP.
    ///
    /// El loopback es este equipo. 10.x, 172.16–31.x, 192.168.x y 169.254.x son
    /// la red del local, igual que las IPv6 de enlace, locales únicas o de sitio.
    /// 25.x, 26.x y 100.64–127.x son rangos que prestan los túneles VPN. El resto
    /// es Internet.
    /// </summary>
    public static NetworkKind Classify(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip)) return NetworkKind.ThisDevice;

        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            // Enlace local, local única o de sitio: la red del local.
            if (ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal)
                return NetworkKind.Local;
            // Every other IPv6 address, global ones included.
            return NetworkKind.Internet;
        }

        var b = ip.GetAddressBytes();
        return b[ 0 ] switch
        {
            10 => NetworkKind.Local,
            192 when b[ 1 ] == 168 => NetworkKind.Local,
            172 when b[ 1 ] is >= 16 and <= 31 => NetworkKind.Local,
            169 when b[ 1 ] == 254 => NetworkKind.Local,

            25 or 26 => NetworkKind.Vpn,
            100 when b[ 1 ] is >= 64 and <= 127 => NetworkKind.Vpn,

            _ => NetworkKind.Internet,
        };
    }

    /// <summary>De qué red es una dirección escrita.</summary>
    public static NetworkKind Classify(Uri address)
    {
        if (address.IsLoopback) return NetworkKind.ThisDevice;

        // DnsSafeHost drops the IPv6 brackets that Host keeps, so the address can be parsed.
        if (!IPAddress.TryParse(address.DnsSafeHost, out var ip))
        {
            // Un nombre con punto es de Internet. Un nombre SIN punto o acabado
            // en .local es de la red: el DNS del router resuelve "servidor-2".
            if (!address.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
                && address.Host.Contains('.'))
                return NetworkKind.Internet;
            // Examples: "servidor-2" and "caja.local" are Local, "tienda.lanverex.com" is Internet.
            return NetworkKind.Local;
        }

        return Classify(ip);
    }

    /// <summary>
    /// Any value not listed is shown as "Internet".
    /// </summary>
    public static string Label(NetworkKind kind) => kind switch
    {
        NetworkKind.ThisDevice => "Este equipo",
        NetworkKind.Local => "Red del local",
        NetworkKind.Vpn => "VPN",
        _ => "Internet",
    };
}
