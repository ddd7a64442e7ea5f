/*
 * Starts the point-of-sale desktop host. It sets the es-CO culture, starts logging and sets
 * WebView2 environment variables only where they are not already set. It then uses a named mutex
 * to allow one running instance per data folder. The instance that gets the mutex builds the
 * service container and runs MainForm. Any other instance restores and focuses the existing window
 * and exits. The service provider lives until the message loop returns and is then disposed.
 */
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lanverex.Contracts;
using Lanverex.Client;
using Lanverex.Hardware;
using Lanverex.Hardware.Fingerprint;
using Lanverex.UI;
using Lanverex.UI.Theming;
using Lanverex.UI.Pos;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Lanverex.App.Desktop;

/// <summary>
/// Host Windows Forms nativo para el punto de venta. La interfaz es Razor y corre dentro
/// de un BlazorWebView, en el mismo proceso .NET que accede al hardware.
/// </summary>
static class Program
{
    /// <summary>
    /// Win32 SW_RESTORE: shows the window and restores it from minimized to its previous size and
    /// position.
    /// </summary>
    const int RestoreWindow = 9;

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hWnd, int nCmdShow);

    [STAThread]
    static void Main()
    {
        // Lanverex opera en Colombia: números, moneda y fechas siguen la cultura es-CO.
        var colombia = new System.Globalization.CultureInfo("es-CO");
        // The DefaultThread values cover threads created later, and the CurrentCulture lines cover
        // the UI thread that is already running.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = colombia;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = colombia;
        System.Globalization.CultureInfo.CurrentCulture = colombia;
        System.Globalization.CultureInfo.CurrentUICulture = colombia;

        AppLog.Install();

        // WebView2 guarda cachés y estado en una carpeta aparte, lejos de Archivos de programa.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "Lanverex", "WebView2"));

        // Sin otros argumentos configurados, WebView2 arranca sin aceleración por GPU.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")))
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                "--disable-gpu --disable-features=msSmartScreenProtection");

        // With CatchException, exceptions on the UI thread go to ThreadException, and the form
        // keeps running after logging them.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => AppLog.Write("ERROR", "Ventana", e.Exception.ToString());

        ApplicationConfiguration.Initialize();

        var createdNew = false;
        // createdNew is true only when this call created the mutex and this thread took ownership
        // of it.
        var singleInstance = new Mutex(true, SingleInstanceName(), out createdNew);
        try
        {
            // The mutex already exists. Wait up to three seconds in case the other instance is
            // closing. An abandoned mutex means its owner exited without releasing it, and the
            // wait still gives ownership to this thread, so it counts as acquired.
            if (!createdNew)
            {
                try { createdNew = singleInstance.WaitOne(TimeSpan.FromSeconds(3)); }
                catch (AbandonedMutexException) { createdNew = true; }
            }

            if (!createdNew)
            {
                BringExistingToFront();
                return;
            }

            using var services = BuildServices();
            Application.Run(new MainForm(services));
        }
        finally
        {
            singleInstance?.Dispose();
        }
    }

    // Una instancia por carpeta de datos. El prefijo Local limita el mutex a la sesión actual.
    static string SingleInstanceName()
    {
        // Uppercasing makes data paths that differ only in letter case map to the same mutex name.
        var scope = FileSystem.AppDataDirectory.ToUpperInvariant();
        // The 32-byte SHA-256 becomes 64 hex characters, and the first 16 are kept (8 bytes). This
        // keeps the name short and free of the path's backslashes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))).Substring(0, 16);
        return @"Local\Lanverex.Caja." + hash;
    }

    static void BringExistingToFront()
    {
        using var current = Process.GetCurrentProcess();
        foreach (var process in Process.GetProcessesByName(current.ProcessName))
        {
            using (process)
            {
                // Skips this process and any same-named process without a main window handle. The
                // loop stops at the first match.
                if (process.Id == current.Id || process.MainWindowHandle == IntPtr.Zero)
                    continue;
                ShowWindow(process.MainWindowHandle, RestoreWindow);
                SetForegroundWindow(process.MainWindowHandle);
                return;
            }
        }

        // Reached when no other process shows a main window, for example while the holder is still
        // starting up.
        MessageBox.Show(AppInfo.Current.Name + " ya está abierto en este equipo.",
            AppInfo.Current.Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Registro de servicios de la aplicación nativa.
    /// </summary>
    static ServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddProvider(new AppLog.Provider()));
        services.AddWindowsFormsBlazorWebView();
        services.AddLanverexUi();
        services.AddLanverexApiClient();
        services.AddSingleton<IServerEndpoint, PreferencesServerEndpoint>();
        services.AddSingleton<ITerminalInfo, DeviceTerminalInfo>();
        services.AddSingleton<ILocalServerSetup, WindowsLocalServerSetup>();
        services.AddSingleton<ILocalNetworkAccess, WindowsLocalNetworkAccess>();
        services.AddScoped<IUiPreferenceStore, NativePreferenceStore>();
        services.AddSingleton<IAppUpdater, InstallerAppUpdater>();
        services.AddSingleton<CustomerDisplayWindows>();
        // The interface resolves to the registered concrete singleton, so both types share one
        // instance.
        services.AddSingleton<ICustomerDisplayWindow>(sp => sp.GetRequiredService<CustomerDisplayWindows>());
        // The offline store is created here, before the container is built, with its folder under
        // the app data directory.
        services.AddSingleton<IOfflineStore>(new FileOfflineStore(Path.Combine(FileSystem.AppDataDirectory, "sin-conexion")));
        services.AddSingleton<HardwareBridgeAccessor>();
        services.AddLanverexHardware(FileSystem.AppDataDirectory, FingerHostLocator.Resolve());
        return services.BuildServiceProvider();
    }
}
