/*
 * Runs an external scale host executable and exchanges one JSON object per line with it over
 * redirected standard streams. For sending and probing, ScaleHostRunner writes a single request
 * line, closes stdin and reads one reply line under a time limit. A missing executable, no reply
 * or a timeout each becomes a failed reply rather than an exception. For receiving, it starts a
 * long-running process and hands it to ScaleReceiverProcess, which turns each stdout line into a
 * callback and writes acknowledgement lines back on stdin. ProbeAsync works on its own, as a plain
 * TCP connect.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace Lanverex.Hardware.Scales;

/// <summary>Conexión con una balanza de etiquetas: IPs y puertos de envío y recepción.</summary>
public sealed record LabelScaleEndpoint(
    Guid Id,
    string Ip,
    int SendPort,
    int ReceivePort,
    string PcIp,
    string Model = "500RANGE",
    string Brand = "Dibal");

/// <summary>
/// Acceso al proceso que habla con la balanza (<c>Lanverex.ScaleHost</c>).
/// </summary>
public sealed class ScaleHostRunner
{
    public ScaleHostRunner(string hostExe, string dataDirectory)
    {
        HostExe = hostExe;
        _dataDirectory = dataDirectory;
    }

    private readonly string _dataDirectory;

    /// <summary>Carpeta de trabajo por balanza y función.</summary>
    private string WorkDir(Guid scaleId, string role) =>
        Path.Combine(_dataDirectory, "devices", "balanzas", scaleId.ToString("N")[..12], role);

    public string HostExe { get; }

    public bool HostAvailable => File.Exists(HostExe);

    /// <summary>Envía la tanda de productos a la balanza.</summary>
    public Task<ScaleSendReply> SendAsync(
        LabelScaleEndpoint scale,
        IReadOnlyList<ScaleProductLine> products,
        CancellationToken ct,
        SatBarcode? barcode = null,
        int[]? hotkeys = null)
    {
        var request = new ScaleSendRequest(
            scale.Ip, scale.SendPort, scale.Model, products, scale.Brand, barcode, hotkeys);
        // The limit is 30 seconds plus one second per ten products, using integer division: 9
        // products give 30 s and 250 products give 55 s.
        return RunAsync(scale, "envio", "send", request,
            TimeSpan.FromSeconds(30 + products.Count / 10), ct);
    }

    /// <summary>Comprueba el componente de envío en modo de prueba.</summary>
    public Task<ScaleSendReply> ProbeSdkAsync(LabelScaleEndpoint scale, CancellationToken ct)
    {
        // The probe reuses the send work folder in "probe" mode, with an empty product list and no
        // barcode or hotkeys.
        var request = new ScaleSendRequest(scale.Ip, scale.SendPort, scale.Model, [], scale.Brand, null, null);
        return RunAsync(scale, "envio", "probe", request, TimeSpan.FromSeconds(25), ct);
    }

    private async Task<ScaleSendReply> RunAsync(LabelScaleEndpoint scale, string role, string mode, ScaleSendRequest request, TimeSpan limit, CancellationToken ct)
    {
        if (!HostAvailable)
        {
            return new ScaleSendReply(false, "HOST", "Falta el componente de la balanza (Lanverex.ScaleHost.exe). Reinstale el programa.", 0);
        }

        // The mode is the first argument. The folder is per scale and per role and is named from
        // the first 12 hex characters of the Id in "N" format.
        using var process = Start([mode, "--dir", WorkDir(scale.Id, role)]);
        // stderr hay que vaciarlo o el proceso se bloquea cuando llena el buffer.
        _ = Task.Run(async () => { while (await process.StandardError.ReadLineAsync() is not null) { } });

        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, ScaleHostJson.Default.ScaleSendRequest).AsMemory(), ct);
        // Closing stdin after the single request line marks the end of input for the host, and the
        // reply is only read after that.
        process.StandardInput.Close();

        // The linked source cancels either on the caller's token or after the limit, so both cases
        // surface as OperationCanceledException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(limit);
        try
        {
            // Only the first stdout line counts as the reply. The wait for exit then runs under
            // the same deadline.
            var line = await process.StandardOutput.ReadLineAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return line is null
                ? new(false, "HOST", "El componente de la balanza terminó sin responder.", 0)
                : JsonSerializer.Deserialize(line, ScaleHostJson.Default.ScaleSendReply) ?? new(false, "HOST", "Respuesta vacía.", 0);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets only the internal deadline land here, while caller cancellation
            // propagates. Kill throws InvalidOperationException if the process has already exited,
            // and that case is ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            return new(false, "TIEMPO", "La balanza tardó demasiado en responder.", 0);
        }
    }

    /// <summary>Arranca el proceso de recepción de la balanza.</summary>
    /// <param name="framesFile">Si se indica, se pasa al receptor como fichero de tramas (diagnóstico).</param>
    public ScaleReceiverProcess StartReceiver(
        LabelScaleEndpoint scale,
        Func<ScaleHostMessage, Task> onMessage,
        string? framesFile = null)
    {
        // --parent: identificador del proceso que lanza el receptor.
        var arguments = new List<string>
        {
            "receive", "--ip", scale.Ip, "--port", scale.ReceivePort.ToString(), "--timeout", "15",
            "--dir", WorkDir(scale.Id, "recepcion"), "--parent", Environment.ProcessId.ToString(),
        };
        // --pc-ip is passed only when PcIp is not blank, and it is trimmed first.
        if (!string.IsNullOrWhiteSpace(scale.PcIp)) arguments.AddRange(["--pc-ip", scale.PcIp.Trim()]);
        if (framesFile is not null) arguments.AddRange(["--frames", framesFile]);
        // The started process is not disposed here, because ScaleReceiverProcess owns it from this
        // point and releases it in Dispose.
        return new ScaleReceiverProcess(Start(arguments), onMessage);
    }

    /// <summary>Comprueba que la balanza responde (conecta y cierra).</summary>
    public static async Task<(bool Success, string Detail)> ProbeAsync(string ip, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The connect attempt gets three seconds, unless the caller cancels sooner.
        timeout.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await client.ConnectAsync(ip, port, timeout.Token);
            return (true, $"La balanza responde en {ip}:{port}.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the internal three-second timeout is reported as "not responding". Caller
            // cancellation still throws.
            return (false, $"La balanza no responde en {ip}:{port}. Revise que esté encendida y conectada a la red.");
        }
        catch (SocketException ex)
        {
            return (false, $"No se pudo conectar con {ip}:{port}: {ex.Message}");
        }
    }

    private Process Start(IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(HostExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(HostExe),
        };
        // ArgumentList quotes each argument separately, so IPs and paths containing spaces stay
        // intact, and null entries become empty strings.
        foreach (var argument in arguments) info.ArgumentList.Add(argument ?? "");

        // Process.Start can return null, and that case is turned into an exception instead of a
        // failed reply.
        return Process.Start(info) ?? throw new InvalidOperationException("No se pudo iniciar el componente de la balanza.");
    }
}

/// <summary>Proceso de recepción en marcha hasta que sale o se descarta.</summary>
public sealed class ScaleReceiverProcess : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// The semaphore allows one writer at a time, so concurrent AckAsync calls cannot interleave
    /// their lines on stdin.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);

    internal ScaleReceiverProcess(Process process, Func<ScaleHostMessage, Task> onMessage)
    {
        _process = process;

        // The loop runs until stdout reaches end of stream. Lines that are not valid JSON, or that
        // deserialize to null, are skipped. The callback is awaited before the next line is read,
        // so a slow handler holds back reading, and an exception from it faults Completion.
        Completion = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                ScaleHostMessage? message;
                try
                {
                    message = JsonSerializer.Deserialize(line, ScaleHostJson.Default.ScaleHostMessage);
                }
                catch (JsonException) { continue; }
                if (message is not null)
                {
                    await onMessage(message);
                }
            }
            await process.WaitForExitAsync();
        });

        // stderr hay que vaciarlo o el proceso se bloquea cuando llena el buffer.
        _ = Task.Run(async () => { while (await process.StandardError.ReadLineAsync() is not null) { } });
    }

    public int ProcessId => _process.Id;

    /// <summary>Termina cuando el proceso de recepción sale.</summary>
    public Task Completion { get; }

    /// <summary>
    /// ExitCode is null while the process is still running.
    /// </summary>
    public int? ExitCode => _process.HasExited ? _process.ExitCode : null;

    /// <summary>Confirma al receptor que una venta se ha guardado.</summary>
    public async Task AckAsync(string key, CancellationToken ct)
    {
        await _write.WaitAsync(ct);
        try
        {
            // The exit check is made inside the semaphore, so no write starts on a finished
            // process. An IOException from a pipe that closed meanwhile is swallowed, so that
            // acknowledgement is dropped without notice.
            if (_process.HasExited) return;
            var line = JsonSerializer.Serialize(new ScaleHostMessage { Kind = "ack", Key = key }, ScaleHostJson.Default.ScaleHostMessage);
            await _process.StandardInput.WriteLineAsync(line.AsMemory(), ct);
            await _process.StandardInput.FlushAsync(ct);
        }
        catch (IOException) { }
        finally { _write.Release(); }
    }

    public void Dispose()
    {
        // Closing stdin first lets the receiver see end of input and exit on its own. Kill is used
        // only if it has not exited within 3000 ms.
        try { _process.StandardInput.Close(); } catch (IOException) { }
        try { if (!_process.WaitForExit(3000)) _process.Kill(); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}
