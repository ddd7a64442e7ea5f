using System.Runtime.InteropServices;

namespace Lanverex.ScaleHost;

/// <summary>
/// Enlace con la DLL de Dibal (Dibalscop.dll). Se carga con ruta absoluta junto con commL.dll,
/// para no depender del PATH.
/// </summary>
static class DibalNative
{
    /// <returns>null si se cargó bien; si no, lo que se mostrará al operador.</returns>
    public static string? Load()
    {
        // This runs only once: a failed load is returned again on every later call and is never
        // retried in this process.
        if (_loaded) return _loadError;
        _loaded = true;
        try { NativeDlls.Load("commL.dll", "Dibalscop.dll"); return null; }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or IOException)
        {
            return _loadError = "No se pudo cargar el SDK de Dibal: " + ex.Message;
        }
    }

    /// <summary>
    /// These are the ReadRegister return codes; any other value is shown as "error N".
    /// </summary>
    public static string Describe(int code) => code switch
    {
        1 => "registro recibido",
        0 => "sin datos",
        2 => "fin de transmisión",
        -2 => "la balanza cerró la conexión",
        _ => $"error {code}",
    };

    /// <summary>
    /// The caller provides the buffer; the receiver passes 4096 bytes and reads the text up to the
    /// first NUL.
    /// </summary>
    [DllImport("Dibalscop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int ReadRegister(nint serverHandle, [Out] byte[] registerBuffer,
        string scaleIpAddress, int scalePortTx, string pcIpAddress, int pcPortRx, int timeOut,
        string pathLogs);

    // Cierra la conexión que dejó abierta ReadRegister.
    [DllImport("Dibalscop.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int CancelReadRegister(nint serverHandle, string pathLogs);

    [DllImport("Dibalscop.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern nint DataSend2();

    private static string? _loadError;
    private static bool _loaded;
}
