using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Lanverex.ScaleHost;

/// <summary>
/// Recepción de las ventas de la balanza con ReadRegister de la DLL de Dibal, en un bucle que
/// sigue hasta Stop.
/// </summary>
sealed class DibalReceiver(string scaleIp, int port, string pcIp, int timeoutSeconds,
                           string logPath, Action<string> onRecord, Action<string, string> status)
{
    /// <summary>
    /// volatile because Stop is called from a different thread than Run.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// This is an unmanaged int given to the DLL; Close treats a zero in it as no open connection.
    /// </summary>
    private nint _handle;

    /// <summary>
    /// Pide que deje de escuchar; surte efecto cuando vuelve la llamada de recepción en curso.
    /// </summary>
    public void Stop() => _stop = true;

    public void Run()
    {
        // It is freed in the finally of this method, so Close is only valid while Run is
        // executing.
        _handle = Marshal.AllocHGlobal(4);
        Marshal.WriteInt32(_handle, 0);

        // La recepción más corta que acepta la DLL es de 10 segundos.
        var timeout = Math.Max(10, timeoutSeconds);
        // received counts records on the current connection; errors counts failures in a row and
        // drives the wait below.
        int received = 0, errors = 0;
        var lastPortCheck = DateTime.MinValue;
        bool taken = false;

        status("escuchando", $"Esperando ventas en {pcIp}:{port}.");
        try
        {
            while (!_stop)
            {
                if (received == 0)
                {
                    // El puerto solo se revisa mientras no se ha recibido nada, y solo de vez
                    // en cuando.
                    if (DateTime.UtcNow - lastPortCheck > TimeSpan.FromSeconds(taken ? 15 : 60))
                    {
                        lastPortCheck = DateTime.UtcNow;
                        var now = PortTaken(pcIp, port);
                        // Status is reported only when the state changes, so the app is not sent
                        // the same error again and again.
                        if (now != taken)
                        {
                            taken = now;
                            status(now ? "error" : "escuchando", now
                                ? $"Otro programa de este equipo ya usa el puerto {port} (por ejemplo, el " +
                                  "Conector de Balanzas): la balanza le entrega los tiquetes a ese programa. " +
                                  "Deténgalo para que lleguen a Lanverex."
                                : $"Esperando ventas en {pcIp}:{port}.");
                        }
                    }
                }
                if (taken)
                {
                    // 5 s in 100 ms steps, so Stop takes effect within about 100 ms.
                    for (var i = 0; i < 50 && !_stop; i++) Thread.Sleep(100);
                    continue;
                }

                var buffer = new byte[4096];
                int r;
                // The DLL's log path and both ports use the same configured port.
                try { r = DibalNative.ReadRegister(_handle, buffer, scaleIp, port, pcIp, port, timeout, logPath); }
                catch (Exception ex) when (ex is SEHException or AccessViolationException or EntryPointNotFoundException)
                {
                    // The connection flag is left as it is; the next pass calls ReadRegister again
                    // after 2 s.
                    status("error", "La DLL de la balanza falló: " + ex.Message);
                    Thread.Sleep(2000);
                    continue;
                }

                switch (r)
                {
                    case 1:
                        errors = 0;
                        // If there is no NUL, the whole 4096 bytes are used.
                        var end = Array.IndexOf(buffer, (byte)0);
                        var raw = Encoding.Latin1.GetString(buffer, 0, end < 0 ? buffer.Length : end).Trim();
                        // "recibiendo" is reported only for the first record of each connection.
                        if (received++ == 0) status("recibiendo", "La balanza está enviando ventas.");
                        onRecord(raw);
                        break;

                    case 0:   // sin datos: si ya se venía recibiendo, se cierra y se vuelve a escuchar
                        if (received > 0) { Close(); received = 0; status("escuchando", $"Esperando ventas en {pcIp}:{port}."); }
                        break;

                    case -2:  // la balanza cerró la conexión al terminar: reintentar al instante
                    case 2:   // fin de transmisión
                        Close(); received = 0;
                        status("escuchando", $"Esperando ventas en {pcIp}:{port}.");
                        break;

                    default:
                        Close(); received = 0; errors++;
                        status("error", $"La recepción devolvió {DibalNative.Describe(r)}. Si se repite, " +
                               $"revise que ningún otro programa (por ejemplo, el Conector de Balanzas) use " +
                               $"el puerto {port} de este PC.");
                        // Espera creciente, hasta 30 s, mientras siga fallando.
                        var wait = Math.Min(30000, 1000 * (1 << Math.Min(errors, 5)));
                        for (var i = 0; i < wait / 100 && !_stop; i++) Thread.Sleep(100);
                        break;
                }
            }
        }
        finally { Close(); Marshal.FreeHGlobal(_handle); }
    }

    /// <remarks>
    /// Cancela el ReadRegister abierto, si lo hay.
    /// </remarks>
    private void Close()
    {
        // Does nothing when the handle holds zero, so calling it twice or from the finally is
        // harmless.
        if (Marshal.ReadInt32(_handle) == 0) return;
        // Even if the cancel throws, the flag is cleared so the next read starts fresh.
        try { DibalNative.CancelReadRegister(_handle, logPath); } catch (SEHException) { }
        Marshal.WriteInt32(_handle, 0);
    }

    /// <summary>
    /// true si el puerto ya lo usa otro programa de este equipo.
    /// </summary>
    /// <remarks>
    /// Se intenta abrir el puerto en exclusiva en la IP del PC y en todas las direcciones; si
    /// alguna falla, el puerto está ocupado.
    /// </remarks>
    public static bool PortTaken(string ip, int port)
    {
        // If ip does not parse, only Any is probed. The probe binds the port for a moment on its
        // own.
        foreach (var address in new[] { IPAddress.TryParse(ip, out var local) ? local : IPAddress.Any, IPAddress.Any }.Distinct())
        {
            try
            {
                var probe = new TcpListener(address, port) { ExclusiveAddressUse = true };
                probe.Start();
                probe.Stop();
            }
            catch (SocketException) { return true; }
        }
        return false;
    }

    /// <summary>
    /// IP de este PC en la subred de la balanza: la DLL escucha en la IP del PC que se le indica.
    /// </summary>
    public static string? LocalAddressFor(string scaleIp)
    {
        // Only IPv4 literals are handled; a hostname or IPv6 gives null, and Receive then exits
        // with 5.
        if (!IPAddress.TryParse(scaleIp, out var scale) || scale.AddressFamily != AddressFamily.InterNetwork)
            return null;
        var target = scale.GetAddressBytes();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                                            .Where(n => n.OperationalStatus == OperationalStatus.Up))
        {
            foreach (var addr in nic.GetIPProperties().UnicastAddresses
                                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
            {
                var ip = addr.Address.GetAddressBytes();
                var mask = addr.IPv4Mask.GetAddressBytes();
                if (Enumerable.Range(0, 4).All(i => (ip[i] & mask[i]) == (target[i] & mask[i])))
                    return addr.Address.ToString();
            }
        }
        return null;
    }
}
