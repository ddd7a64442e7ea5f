using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Client;

/// <summary>
/// Descubrimiento del servidor en la red local por UDP broadcast: envía a cada
/// red de la máquina la consulta "LANVEREX?" y el servidor responde, por el mismo
/// canal, con su nombre y su URL — ninguna IP ni configuración a mano.
/// </summary>
public sealed class LanServerDiscovery : IServerDiscovery
{
    public const int Port = 5079;
    private static readonly byte[] Query = Encoding.UTF8.GetBytes("LANVEREX?");

    public async Task<IReadOnlyList<DiscoveredServer>> DiscoverAsync(
        TimeSpan timeout, CancellationToken ct = default)
    {
        // Keyed by URL, ignoring case, so a server that answers through several networks appears
        // once, with its latest reply.
        var found = new Dictionary<string, DiscoveredServer>(StringComparer.OrdinalIgnoreCase);

        // Without EnableBroadcast the socket rejects sends to broadcast addresses with a
        // SocketException.
        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };

        // Preguntamos por todas las redes de la máquina a la vez, porque no
        // sabemos por cuál está el servidor.
        var sent = false;
        foreach (var broadcast in BroadcastAddresses())
        {
            try
            {
                await udp.SendAsync(Query, new IPEndPoint(broadcast, Port), ct);
                sent = true;
            }
            catch (SocketException) { /* esa red no permite esta lanzada, que siga con las demás */ }
        }

        // Sin poder enviar ni a una sola red, no hay nada que preguntar.
        if (!sent) return Array.Empty<DiscoveredServer>();

        // La espera es una ventana que se cierra sola, no hasta que "acabe" el
        // servidor (que no se sabe cuándo acaba) — y así este método nunca cuelga esperando.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(timeout);
        try
        {
            // This loop ends only by cancellation. The window closing returns what was found,
            // while the caller's own cancellation propagates.
            while (true)
            {
                var reply = await udp.ReceiveAsync(window.Token);
                try
                {
                    using var doc = JsonDocument.Parse(reply.Buffer);
                    var r = doc.RootElement;
                    // A missing or null name falls back to "Servidor".
                    var name = r.TryGetProperty("name", out var n) ? n.GetString() ?? "Servidor" : "Servidor";
                    var id = r.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                        ? idEl.GetString() : null;
                    // A reply with no "urls" gives nothing to connect to, so it is skipped.
                    if (!r.TryGetProperty("urls", out var urls)) continue;

                    var list = urls.EnumerateArray()
                        .Select(u => u.GetString())
                        .OfType<string>().ToList();
                    // De entre las URLs del servidor, la mejor de alcanzar para
                    // quien ha descubierto esto — la de su misma red si la hay.
                    var url = list.FirstOrDefault(u =>
                                  u.Contains(reply.RemoteEndPoint.Address.ToString(), StringComparison.Ordinal))
                              ?? list.FirstOrDefault();
                    if (url is not null)
                        found[url] = new DiscoveredServer(name, url, id);
                }
                catch (JsonException) { /* no es de los nuestros: se ignora */ }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Se acabó la ventana, no el descubrimiento.
        }

        return found.Values.ToList();
    }

    /// <summary>
    /// La dirección de broadcast de cada red IPv4 activa de la máquina; las de
    /// máscara cero se saltan. El 255.255.255.255 de siempre se queda por si no
    /// hubiera ninguna red que enumerar.
    /// </summary>
    private static IEnumerable<IPAddress> BroadcastAddresses()
    {
        // The set sends only once to interfaces that share a network, and it always keeps the
        // limited broadcast.
        var result = new HashSet<IPAddress> { IPAddress.Broadcast };
        try
        {
            foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (iface.OperationalStatus != OperationalStatus.Up
                    || iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var unicast in iface.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var mask = unicast.IPv4Mask;
                    if (mask is null) continue;
                    var ip = unicast.Address.GetAddressBytes();
                    var net = mask.GetAddressBytes();
                    if (net.All(b => b == 0)) continue;
                    result.Add(new IPAddress(ip.Select((b, i) => (byte)(b | ~net[i])).ToArray()));
                }
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException
            or NotImplementedException) { /* sin más redes que enumerar: se queda el 255 */ }
        return result;
    }
}
