using System.Diagnostics;
using Lanverex.Hardware.Scales;
using Lanverex.ScaleHost;

// Puente entre la aplicación de Lanverex y el SDK de la balanza (Dibal o SAT). Este proceso carga
// la DLL del fabricante, hace el trabajo y responde con un JSON por cada línea. Nunca escribe nada
// que no sea ese JSON en stdout: un solo mensaje mezclado con la transmisión rompería al cliente.
//
//   Lanverex.ScaleHost receive          balanza → Lanverex (Dibal)
//   Lanverex.ScaleHost send | probe     Lanverex → balanza (petición JSON por stdin)
internal static class Program
{
    /// <summary>
    /// Exit codes: 0 when the reply is OK, 1 when it is not, 2 for an unknown command; receive adds
    /// 3, 4 and 5.
    /// </summary>
    private static int Main(string[] args)
    {
        // Option reads this static array, so it must be set before the first option is looked up.
        Args = args;
        var command = args.FirstOrDefault() ?? "";
        // The folder is created and made current before any command, because the vendor files
        // below are written and read by relative name.
        var dir = Option("--dir") ?? Path.Combine(Path.GetTempPath(), "lanverex-balanza");
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);

        if (command == "receive")
            return Receive(args, dir);

        // send y probe leen la petición en JSON de una línea de stdin.
        string? line;
        ScaleSendRequest? request = null;
        switch (command)
        {
            case "send":
            case "probe":
                line = Console.In.ReadLine();
                // End of input, bad JSON or a literal "null" all leave request null, which is
                // answered as a data error instead of throwing.
                try { request = line is null ? null : System.Text.Json.JsonSerializer.Deserialize(line, ScaleHostJson.Default.ScaleSendRequest); }
                catch (System.Text.Json.JsonException) { }
                break;
            default:
                Console.Error.WriteLine("Uso: Lanverex.ScaleHost receive|send ...");
                return 2;
        }

        // Sin petición no hay nada que mandar: la razón es de datos de entrada, no un error de
        // comunicación, así que se distingue aquí y no se confunde con "no hay balanza".
        var isSat = request?.Brand == "SAT";
        // probe only works for SAT; a Dibal probe gets a data reply without loading any DLL.
        var reply = request is null
            ? new ScaleSendReply(false, "DATOS", "El lote de productos llegó dañado.", 0)
            : command == "probe"
                ? (isSat ? SatSender.Probe(request, dir)
                         : new ScaleSendReply(false, "DATOS", "La prueba por el SDK es solo para la SAT.", 0))
                : isSat ? SatSender.Send(request, dir)
                        : DibalSender.Send(request, dir);

        Console.Out.WriteLine(System.Text.Json.JsonSerializer.Serialize(reply, ScaleHostJson.Default.ScaleSendReply));
        Console.Out.Flush();
        return reply.Ok ? 0 : 1;
    }

    /// <summary>
    /// Escucha a la balanza y entrega cada venta como un aviso JSON en stdout. Lo que llega que no
    /// es una venta, o que no se puede leer, se informa como log.
    ///
    /// stdin trae los <c>ack</c> (la venta ya quedó guardada; se borra del diario local); cuando
    /// stdin se cierra, el proceso termina.
    /// </summary>
    private static int Receive(string[] args, string workDir)
    {
        var ip = Option("--ip") ?? "";
        var port = int.TryParse(Option("--port"), out var p) ? p : 3001;
        var timeout = int.TryParse(Option("--timeout"), out var t) ? t : 15;
        var framesFile = Option("--frames");

        var journal = new ScaleTicketJournal(Path.Combine(workDir, "tickets-pendientes.jsonl"),
                                             TimeSpan.FromMinutes(10));
        // Several Set calls before the loop wakes count as one, which is enough because each pass
        // sends everything the journal has ready.
        var wake = new AutoResetEvent(false);
        var stopping = new ManualResetEventSlim(false);
        string state = "iniciando", stateMessage = "";
        DateTime? lastContact = null;
        // Cuándo se entregó cada venta a la app, para no repetirla antes de 20 s mientras llega
        // su ack.
        var lastSent = new Dictionary<string, DateTime>();

        // This is called from the receiver thread. Only "recibiendo" moves lastContact forward.
        void SetState(string s, string message)
        {
            (state, stateMessage) = (s, message);
            if (s == "recibiendo") lastContact = DateTime.Now;
            Send(new ScaleHostMessage { Kind = "status", State = s, Message = message, LastContact = lastContact });
        }

        // Any record counts as contact with the scale. Only HV records become sales; the rest are
        // logged and dropped.
        void OnRecord(string raw)
        {
            lastContact = DateTime.Now;
            if (DibalHvParser.TypeOf(raw) != "HV")
            {
                Send(new ScaleHostMessage { Kind = "log", Level = "info",
                    Message = $"Registro {DibalHvParser.TypeOf(raw)} de la balanza: no es una venta." });
                return;
            }
            if (!DibalHvParser.TryParse(raw, DateTime.Now, out var sale) || sale is null)
            {
                Send(new ScaleHostMessage { Kind = "log", Level = "error",
                    Message = $"Registro de venta que no se pudo leer: {raw}" });
                return;
            }
            // The sale is written to the journal before it is sent, so it is offered again until
            // its ack arrives.
            journal.Add(sale);
            wake.Set();
        }

        // stdin: los acks y la orden de cerrar. Hilo aparte porque ReadLine bloquea; si llega EOF
        // (la app cerró sin más) también se cierra, para no quedar escuchando huérfano.
        new Thread(() =>
        {
            while (true)
            {
                var line = Console.In.ReadLine();
                if (line is null) break;
                try
                {
                    var m = System.Text.Json.JsonSerializer.Deserialize(line, ScaleHostJson.Default.ScaleHostMessage);
                    // Only an ack that has a key is handled; any other message from the app is
                    // ignored.
                    if (m?.Kind == "ack" && m.Key is { } key)
                    {
                        journal.Ack(key);
                        lock (lastSent) lastSent.Remove(key);
                    }
                }
                catch (System.Text.Json.JsonException) { /* una línea a medias: se ignora */ }
            }
            // Setting wake as well stops the main loop from waiting out its 2 s before it sees the
            // stop.
            stopping.Set();
            wake.Set();
        })
        { IsBackground = true, Name = "Entrada del servidor" }.Start();

        // Si el proceso que lo lanzó muere (cierre seco de la app), este también se cierra; con
        // el puerto ocupado la balanza se queda sin con quién hablar y todo aparece sin respuesta.
        if (int.TryParse(Option("--parent"), out var parentPid))
        {
            try
            {
                // This throws ArgumentException when no process has that id.
                var parent = Process.GetProcessById(parentPid);
                parent.EnableRaisingEvents = true;
                // The parent exiting shuts down the same way as stdin closing.
                parent.Exited += (_, _) => { stopping.Set(); wake.Set(); };
            }
            catch (ArgumentException)
            {
                return 3;  // Ya no existe: la app se cerró antes de que nosotros arrancáramos.
            }
        }

        DibalReceiver? receiver = null;
        // Simulation: every record is processed before the loop starts, and receiver stays null,
        // so there is nothing to stop.
        if (framesFile is not null)
        {
            // Prueba sin balanza: los registros vienen de un archivo, uno por línea.
            foreach (var line in File.ReadAllLines(framesFile).Where(l => l.Trim().Length > 0))
                OnRecord(line.Trim());
            SetState("escuchando", "Simulación: registros leídos del archivo.");
        }
        else
        {
            var localIp = Option("--pc-ip");
            if (string.IsNullOrEmpty(localIp)) localIp = DibalReceiver.LocalAddressFor(ip);
            // The SDK is loaded before the IP check, so a missing DLL is reported first.
            var loadError = DibalNative.Load();
            if (loadError is not null) { SetState("error", loadError); return 4; }
            if (localIp is null)
            {
                SetState("error", $"Este PC no tiene una IP en la red de la balanza {ip}. " +
                                  "Indique la IP del PC en la configuración.");
                return 5;
            }

            receiver = new DibalReceiver(ip, port, localIp, timeout,
                                         Path.Combine(workDir, "logs", "dibalscop.log"),
                                         OnRecord, SetState);
            Directory.CreateDirectory(Path.Combine(workDir, "logs"));
            new Thread(receiver.Run) { IsBackground = true, Name = "Dibal ReadRegister" }.Start();
        }

        // Entrega las ventas pendientes y, cada 10 s, el estado a la app.
        var lastStatus = DateTime.MinValue;
        while (!stopping.IsSet)
        {
            // The 2 s timeout keeps status and resends going even when no record arrives.
            wake.WaitOne(TimeSpan.FromSeconds(2));
            var now = DateTime.Now;
            foreach (var sale in journal.Ready(now))
            {
                lock (lastSent)
                {
                    // An unacked sale is sent again once 20 s have passed. Because of the 2 s
                    // wakeups, one sent at 0 s goes out again at about 20 to 22 s.
                    if (lastSent.TryGetValue(sale.Key, out var sent)
                        && now - sent < TimeSpan.FromSeconds(20)) continue;
                    // The time is recorded before sending, inside the lock, so the ack thread
                    // never sees a missing entry.
                    lastSent[sale.Key] = now;
                }
                Send(new ScaleHostMessage { Kind = "ticket", TicketData = sale, Key = sale.Key });
            }
            if (now - lastStatus >= TimeSpan.FromSeconds(10))
            {
                lastStatus = now;
                Send(new ScaleHostMessage { Kind = "status", State = state, Message = stateMessage,
                                            LastContact = lastContact });
            }
        }
        // This only sets a flag; the receiver thread is a background thread, so the process can
        // end while ReadRegister is still blocked.
        receiver?.Stop();
        return 0;
    }

    // --- salida JSON, una línea por mensaje ---
    private static readonly object OutputGate = new();
    private static TextWriter Output = Console.Out;
    private static string[] Args = [];

    /// <summary>
    /// The main loop, the receiver thread (SetState and OnRecord) all write here. The lock keeps
    /// each JSON line whole, and the flush lets the client read it straight away.
    /// </summary>
    private static void Send(ScaleHostMessage m)
    {
        lock (OutputGate)
        {
            Output.WriteLine(System.Text.Json.JsonSerializer.Serialize(m, ScaleHostJson.Default.ScaleHostMessage));
            Output.Flush();
        }
    }

    /// <summary>
    /// Case-insensitive; returns the argument after the flag, or null if the flag is missing or
    /// last. Example: ["receive","--PORT","3002"] gives "3002" for "--port".
    /// </summary>
    private static string? Option(string name)
    {
        var i = Array.FindIndex(Args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i >= 0 && i + 1 < Args.Length ? Args[i + 1] : null;
    }
}
