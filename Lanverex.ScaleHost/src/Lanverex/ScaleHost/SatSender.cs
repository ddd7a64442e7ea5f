/*
 * Connects to a SAT balance by IP through the native calls in SatNative, either to check that it
 * answers or to download products and hotkeys. Each outcome becomes a ScaleSendReply with a status
 * code, a Spanish message and the elapsed milliseconds. Both methods load the DLL from the work
 * directory first, then connect. The handle is released only after a connect succeeds.
 */
using System.Diagnostics;
using Lanverex.Hardware.Scales;

namespace Lanverex.ScaleHost;

/// <summary>
/// Sends products and hotkeys to a SAT balance through the vendor DLL.
/// </summary>
internal static class SatSender
{
    /// <summary>Prueba de conexión: responde si la balanza contesta en esa IP.</summary>
    public static ScaleSendReply Probe(ScaleSendRequest request, string workDir)
    {
        // A non-null result from Load is the error text, which is returned as the message with
        // status DLL and zero time.
        var dll = SatNative.Load(workDir);
        if (dll is not null)
            return new ScaleSendReply(false, "DLL", dll, 0);

        // The watch is stopped before the check, so both replies report only how long the connect
        // took.
        var watch = Stopwatch.StartNew();
        var handle = 0;
        var connected = SatNative.rtscaleConnect(request.Ip, 0, ref handle);
        watch.Stop();

        if (connected < 0)
            return new ScaleSendReply(
                false, "CONN_ERROR",
                NoAnswer(request.Ip), watch.Elapsed.TotalMilliseconds);

        // This is reached only after a good connect, and the probe hangs up without sending
        // anything.
        SatNative.rtscaleDisConnect(handle);

        return new ScaleSendReply(
            true, "OK",
            "La balanza responde en " + request.Ip + ".",
            watch.Elapsed.TotalMilliseconds);
    }

    public static ScaleSendReply Send(ScaleSendRequest request, string workDir)
    {
        var dll = SatNative.Load(workDir);
        if (dll is not null)
            return new ScaleSendReply(false, "DLL", dll, 0);

        // This is checked before dialing, so a request without a barcode format never opens a
        // connection.
        if (request.Barcode is null)
            return new ScaleSendReply(
                false, "DATOS",
                "Falta el formato del código de barras de las etiquetas.", 0);

        var watch = Stopwatch.StartNew();

        // Dial, use, hang up.
        var handle = 0;
        var connected = SatNative.rtscaleConnect(request.Ip, 0, ref handle);
        if (connected < 0)
            return new ScaleSendReply(
                false, "CONN_ERROR",
                NoAnswer(request.Ip), watch.Elapsed.TotalMilliseconds);

        // The finally block disconnects on every return inside the try, including send errors. A
        // failed connect returns earlier and is never disconnected.
        try
        {
            var done = 0;

            // Four products per PLU block.
            foreach (var block in request.Products.Chunk(4))
            {
                var pack = SatPluFormat.BuildPack(block, request.Barcode);

                // done is the zero-based block index sent with each pack, and the error message
                // counts done * 4 products. A failure on the third block reports 8 products.
                if (SatNative.rtscaleDownLoadPLU(handle, pack, done) != 0)
                    return new ScaleSendReply(
                        false, "SEND_ERROR",
                        $"La balanza dejó de responder después de {done * 4} producto(s). Se repetirá.",
                        watch.Elapsed.TotalMilliseconds);

                done += 1;
            }

            // Hotkeys go in three packs of up to 84 numbers. Only sent when the work
            // brings a full set.
            var keys = request.Hotkeys;
            if (keys is { Length: 224 })
            {
                for (var page = 0; page < 3; page++)
                {
                    var part = new int[84];
                    // With 224 keys, pages 0 and 1 take 84 each and page 2 takes the last 56,
                    // which leaves its final 28 slots at zero.
                    System.Array.Copy(keys, page * 84, part, 0, System.Math.Min(84, keys.Length - page * 84));

                    if (SatNative.rtscaleDownLoadHotkey(handle, part, page) != 0)
                        return new ScaleSendReply(
                            false, "SEND_ERROR",
                            "La balanza recibió los productos pero no las teclas. Se repetirá.",
                            watch.Elapsed.TotalMilliseconds);
                }
            }

            watch.Stop();
            return new ScaleSendReply(
                true, "OK",
                $"La balanza recibió {request.Products.Count} producto(s).",
                watch.Elapsed.TotalMilliseconds);
        }
        finally
        {
            SatNative.rtscaleDisConnect(handle);
        }
    }

    private static string NoAnswer(string ip) =>
        "La balanza no responde en " + ip + ". Revise que esté encendida, en la misma red y con esa IP.";
}
