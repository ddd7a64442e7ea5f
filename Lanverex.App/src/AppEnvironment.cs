/*
 * Resolves the folders under the user's local application data where settings and data are kept,
 * and exposes the entry assembly's title and version and this machine's name and OS version as
 * shared instances.
 */
using System.Reflection;

namespace Lanverex.App;

internal static class FileSystem
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "User Name", "com.lanverex.app");

    public static string AppDataDirectory { get; } = Path.Combine(Root, "Data");

    public static string SettingsDirectory { get; } = Path.Combine(Root, "Settings");
}

internal sealed class AppInfo
{
    public string Name { get; }

    public string VersionString { get; }

    public AppInfo()
    {
        Assembly assembly = Assembly.GetEntryAssembly();
        string? titulo = assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ApplicationTitle")?.Value;
        // A missing or empty ApplicationTitle metadata entry falls back to the fixed name.
        Name = string.IsNullOrEmpty(titulo) ? "Lanverex" : titulo;

        Version version = Assembly.GetEntryAssembly()?.GetName().Version;
        // Only three parts are shown, and an unset build of -1 becomes 0, so version 1.4 reads
        // "1.4.0"; no entry assembly gives "0.0.0".
        VersionString = version is null
            ? "0.0.0"
            : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    public static AppInfo Current { get; } = new();
}

internal sealed class DeviceInfo
{
    public string Name => Environment.MachineName;

    public string Platform => "WinUI";

    public string VersionString => Environment.OSVersion.Version.ToString();

    public static DeviceInfo Current { get; } = new();
}
