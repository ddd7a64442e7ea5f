/*
 * Binds the functions of rtslabelscale.dll used for SAT scales and prepares that SDK once per
 * process. Load brings in the DLL through NativeDlls, writes SYSTEM.CFG into the given work
 * directory, has the SDK read it, and installs a cancel callback that always answers false. Its
 * outcome is stored, so later calls return the saved error or null without reloading, even when
 * they pass a different directory.
 */
using System.Runtime.InteropServices;

namespace Lanverex.ScaleHost;

/// <summary>Enlace con rtslabelscale.dll, el SDK de las balanzas SAT (Systech).</summary>
static class SatNative
{
    /// <summary>
    /// Marshaled as a stdcall function pointer whose bool result is a single byte.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.I1)]
    public delegate bool IsCancel();

    public static string? Load(string workDir)
    {
        if (_loaded) return _loadError;
        _loaded = true;
        try
        {
            NativeDlls.Load("rtslabelscale.dll");
            var cfg = Path.Combine(workDir, "SYSTEM.CFG");
            // Any existing SYSTEM.CFG is overwritten with DecimalDigits=0 and LfcodeLen=6.
            File.WriteAllText(cfg, "[Setting]\r\nDecimalDigits=0\r\nLfcodeLen=6\r\n");
            rtscaleLoadIniFile(cfg);
            rtscaleSetIsCancelCallback(NeverCancel);
            return null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or IOException or EntryPointNotFoundException)
        {
            // EntryPointNotFoundException is caught as well, because the two SDK functions above
            // are called directly inside this try.
            return _loadError = "No se pudo cargar el SDK de la SAT: " + ex.Message;
        }
    }

    [DllImport("rtslabelscale.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int rtscaleLoadIniFile(string cfgFileName);

    [DllImport("rtslabelscale.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int rtscaleConnect(string addr, int baudRate, ref int connid);

    [DllImport("rtslabelscale.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int rtscaleDisConnect(int connid);

    [DllImport("rtslabelscale.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern int rtscaleDownLoadPLU(int connid, string pluJson, int ipack);

    [DllImport("rtslabelscale.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern int rtscaleDownLoadHotkey(int connid, int[] hotkeyTable, int tableIndex);

    [DllImport("rtslabelscale.dll", CallingConvention = CallingConvention.StdCall)]
    public static extern void rtscaleSetIsCancelCallback(IsCancel callback);

    /// <summary>
    /// Keeping the delegate in a static field keeps it reachable for as long as native code may
    /// call it.
    /// </summary>
    private static readonly IsCancel NeverCancel = () => false;

    private static string? _loadError;
    private static bool _loaded;
}
