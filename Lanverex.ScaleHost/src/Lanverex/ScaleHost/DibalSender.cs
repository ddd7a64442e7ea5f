/*
 * Sends a product batch to a Dibal scale by writing the SDK's config and item files into a work
 * directory and then calling DataSend2 there. Loading the native DLLs comes first;
 * DibalNative.Load stores its outcome, so after one failed load every later call returns the same
 * error. The result text is the string DataSend2 returns or, when that is empty, the contents of
 * dibalscopResults.txt. That text is then turned into an ok flag and an operator message inside a
 * ScaleSendReply.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Lanverex.Hardware.Scales;

namespace Lanverex.ScaleHost;

/// <summary>
/// Envía los productos a una balanza Dibal con DataSend2 del SDK.
/// </summary>
static class DibalSender
{
    public static ScaleSendReply Send(ScaleSendRequest r, string workDir)
    {
        var loadError = DibalNative.Load();
        // A load failure returns code "DLL" and zero elapsed time before anything is written to
        // disk.
        if (loadError is not null) return new(false, "DLL", loadError, 0);

        // The directory must exist before it becomes the current directory, since the relative
        // file names below resolve against it.
        Directory.CreateDirectory(workDir);
        // El SDK lee y escribe sus archivos con rutas relativas al directorio de trabajo.
        Directory.SetCurrentDirectory(workDir);
        var latin1 = Encoding.Latin1;

        const string iniName = "dibalscopScales.ini";
        const string eol = "\r\n";
        // The ini file describes a single scale, and Model falls back to 500RANGE when the request
        // leaves it blank.
        string[] lines =
        {
            "[config]",
            "scales=1",
            "showWindow=0",
            "closeTime=1",
            "",
            "[scale01]",
            $"MasterAddress=0",
            $"IpAddress={r.Ip}",
            $"RxPort={r.Port}",
            $"Model={(string.IsNullOrWhiteSpace(r.Model) ? "500RANGE" : r.Model)}",
            "",
        };
        File.WriteAllText(iniName, string.Join(eol, lines), latin1);
        // Each product becomes one PLU line ending in CRLF, so an empty product list writes an
        // empty file.
        File.WriteAllText("dibalscopItems2.txt", string.Concat(r.Products.Select(p => DibalPluFormat.BuildLine(p) + "\r\n")), latin1);

        // Removing the previous results file keeps an old result from being read when DataSend2
        // returns nothing.
        if (File.Exists("dibalscopResults.txt")) File.Delete("dibalscopResults.txt");

        // Only the native call is timed, and the elapsed milliseconds go into the reply.
        var sw = Stopwatch.StartNew();
        var ptr = DibalNative.DataSend2();
        sw.Stop();
        string raw = ptr == 0 ? "" : (Marshal.PtrToStringAnsi(ptr) ?? "");

        string result = raw!.Trim();
        if (result.Length == 0 && File.Exists("dibalscopResults.txt"))
            result = File.ReadAllText("dibalscopResults.txt", latin1).Trim();

        // Only "OK" counts as success, in any letter case; an empty result also fails.
        bool ok = result.Equals("OK", StringComparison.OrdinalIgnoreCase);
        var message = result.ToUpperInvariant() switch
        {
            "OK" => $"La balanza recibió {r.Products.Count} producto(s).",
            "CONN_ERROR" => $"No se pudo conectar con la balanza en {r.Ip}:{r.Port}. " +
                            "Revise que esté encendida y la IP.",
            "SEND_ERROR" => "Se cortó la conexión con la balanza durante el envío. Se repetirá.",
            "" => "La balanza no devolvió ningún resultado.",
            _ => "La balanza respondió: " + result,
        };
        return new ScaleSendReply(ok, result, message, sw.Elapsed.TotalMilliseconds);
    }
}
