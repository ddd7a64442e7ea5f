namespace Lanverex.Hardware.Fingerprint;

/// <summary>Dónde está el micro host del lector de huella: junto al programa, si se instaló.</summary>
public static class FingerHostLocator
{
    public const string HostName = "Lanverex.FingerHost";

    /// <summary>La ruta del host, o null si no está instalado (sin lector de huella).</summary>
    public static string? Resolve()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? HostName + ".exe" : HostName);
        return File.Exists(exe) ? exe : null;
    }
}
