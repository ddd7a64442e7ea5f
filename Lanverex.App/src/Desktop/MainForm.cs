using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Lanverex.Contracts;
using Lanverex.UI;
using Lanverex.UI.Shared;

namespace Lanverex.App.Desktop;

/// <summary>
/// Ventana nativa con el componente Blazor WebView. Debe abrirse siempre: si el WebView2 falta
/// o no inicia se muestra una pantalla clara con cómo repararlo.
/// </summary>
internal sealed class MainForm : Form
{
    private const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// <summary>
    /// Tiempo máximo para que el WebView2 termine de iniciar; pasado este se muestra la pantalla
    /// de aviso en vez de dejar el proceso sin ventana.
    /// </summary>
    private static readonly TimeSpan StartupLimit = TimeSpan.FromSeconds(30);

    public static MainForm? Instance { get; private set; }

    private readonly IServiceProvider _services;
    private BlazorWebView? _web;
    private bool _started;
    private bool _closeConfirmed;
    private bool _asking;

    public MainForm(IServiceProvider services)
    {
        _services = services;
        // CustomerDisplayForm and InstallerAppUpdater reach the window through this static. The
        // last MainForm constructed is the one they see.
        Instance = this;
        Text = AppInfo.Current.Name;

        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        WindowState = FormWindowState.Maximized;
        MinimumSize = new Size(800, 560);
        BackColor = ColorTranslator.FromHtml("#e9edf2");

        // Sin el WebView2 el formulario abría en blanco y sin explicación: se comprueba antes y,
        // si falta, se muestra cómo instalarlo.
        try
        {
            // This throws when no WebView2 runtime is found. The early return below then skips
            // both the WebView and the watchdog.
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            AppLog.Write("INFO", "WebView", $"WebView2 disponible: {version}");
        }
        catch (Exception ex)
        {
            AppLog.Write("ERROR", "WebView", $"WebView2 no está instalado: {ex.Message}");
            ShowStartupProblem(
                "Falta un componente de Windows",
                $"{AppInfo.Current.Name} necesita Microsoft Edge WebView2, que no está instalado en este equipo. " +
                $"Descárguelo e instálelo (es gratuito y de Microsoft) y vuelva a abrir {AppInfo.Current.Name}.");
            // _started stays false here, so closing asks through the plain MessageBox.
            return;
        }

        _web = CreateWebView(services, null);
        _web.BlazorWebViewInitialized += (_, e) =>
        {
            // This flag tells the watchdog that the WebView came up. It also tells AskToCloseAsync
            // that the Blazor confirmation can be used.
            _started = true;
            var core = e.WebView.CoreWebView2;
            AppLog.Write("INFO", "WebView", $"Iniciado ({core.Environment.BrowserVersionString}).");
            core.NavigationCompleted += (_, n) => AppLog.Write(
                n.IsSuccess ? "INFO" : "ERROR",
                "WebView",
                n.IsSuccess ? "Interfaz cargada." : $"No cargó la interfaz: {n.WebErrorStatus}");
            core.ProcessFailed += (_, p) => AppLog.Write("ERROR", "WebView",
                $"El proceso de WebView2 falló: {p.ProcessFailedKind} ({p.Reason}).");
        };
        Controls.Add(_web);

        // Red de último recurso: si con todo lo anterior nada llegó a mostrarse, avisa en vez
        // de quedarse en el Administrador de tareas para siempre. Se descarta sola si la
        // ventana sí está lista.
        var watchdog = new System.Windows.Forms.Timer { Interval = (int)StartupLimit.TotalMilliseconds };
        watchdog.Tick += (_, _) =>
        {
            // Stopped and disposed on the first tick, so the check runs exactly once.
            watchdog.Stop();
            watchdog.Dispose();
            if (_started)
                return;
            AppLog.Write("ERROR", "WebView", $"WebView2 no terminó de iniciar en {StartupLimit.TotalSeconds:0} s.");
            ShowStartupProblem(
                $"{AppInfo.Current.Name} no pudo abrir su pantalla",
                $"El componente Microsoft Edge WebView2 de este equipo no respondió. Instálelo o repárelo " +
                $"con el botón de abajo y vuelva a abrir {AppInfo.Current.Name}. Si sigue igual, envíe a " +
                $"soporte el archivo de registro.");
        };
        watchdog.Start();
    }

    /// <summary>
    /// Crea un WebView con la interfaz Blazor; lo usan la ventana principal y la pantalla del cliente.
    /// </summary>
    public static BlazorWebView CreateWebView(IServiceProvider services, string? startPath)
    {
        var web = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = Path.Combine("wwwroot", "index.html"),
            Services = services
        };
        // A null path leaves the BlazorWebView default start path, which the main window uses.
        if (startPath is not null)
            web.StartPath = startPath;
        // These selectors must exist in wwwroot/index.html, or the components have nowhere to
        // render.
        web.RootComponents.Add<Lanverex.UI.Routes>("#app");
        web.RootComponents.Add<HeadOutlet>("head::after");
        web.BlazorWebViewInitialized += (_, e) =>
        {
            var core = e.WebView.CoreWebView2;

            // Siempre en claro, sin seguir el tema del sistema operativo.
            core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;

            // Las imágenes del servidor pasan por un proxy propio.
            {
                // When IServerEndpoint is not registered, no proxy is attached.
                var endpoints = services.GetService<IServerEndpoint>();
                if (endpoints is not null)
                    ServerImageProxy.Attach(core, endpoints);
            }
        };
        return web;
    }

    /// <summary>Cierre confirmado externamente (p. ej. desde la ventana de pago).</summary>
    public void CloseWithoutAsking()
    {
        _closeConfirmed = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Windows shutdown and Task Manager close without asking, so they are never held up by the
        // prompt. Every other reason is cancelled and asked asynchronously.
        if (!_closeConfirmed && e.CloseReason is not (CloseReason.WindowsShutDown or CloseReason.TaskManagerClosing))
        {
            // Pregunta antes de cerrar; el cierre sigue cuando se confirma.
            e.Cancel = true;
            // Prevents a second prompt from stacking when close is requested again while one is
            // still open.
            if (!_asking)
                _ = AskToCloseAsync();
            return;
        }

        // Al cerrar, se cierran también las pantallas del cliente.
        _services.GetService<CustomerDisplayWindows>()?.CloseAll();

        base.OnFormClosing(e);
    }

    private async Task AskToCloseAsync()
    {
        _asking = true;
        bool close;
        try
        {
            // Before the WebView has initialized, the native MessageBox is used instead of the
            // service.
            var confirm = _started ? _services.GetService<AppCloseConfirmation>() : null;
            close = confirm is not null
                ? await confirm.AskAsync()
                : MessageBox.Show(this, $"¿Desea cerrar {AppInfo.Current.Name}?", "Cerrar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
        catch (Exception ex)
        {
            // Mejor cerrar que dejar la ventana sin forma de cerrarse.
            AppLog.Write("WARN", "Ventana", $"No se pudo preguntar antes de cerrar: {ex.Message}");
            close = true;
        }
        finally
        {
            // Reset before CloseWithoutAsking so that a cancelled prompt does not block later
            // attempts.
            _asking = false;
        }

        // _closeConfirmed makes the next OnFormClosing skip the question.
        if (close)
            CloseWithoutAsking();
    }

    /// <summary>
    /// Reemplaza el área de Blazor por una pantalla de aviso clara, con botones que la
    /// resuelven (instalar WebView2, abrir el registro). Usa botones reales, no texto con
    /// direcciones que hay que copiar.
    /// </summary>
    private void ShowStartupProblem(string title, string message)
    {
        // From the constructor _web is still null. From the watchdog the half-started WebView is
        // removed and disposed.
        if (_web is not null)
        {
            Controls.Remove(_web);
            _web.Dispose();
            _web = null;
        }

        var blue = ColorTranslator.FromHtml("#2563eb");
        // A maximum height of 0 means no height limit. The labels' 556 px limit equals 620 minus 2
        // × 32 padding.
        var panel = new TableLayoutPanel
        {
            BackColor = Color.White,
            Padding = new Padding(32),
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MaximumSize = new Size(620, 0)
        };
        panel.Controls.Add(Label(title, 16f, ColorTranslator.FromHtml("#101828"), FontStyle.Bold));
        panel.Controls.Add(Label(message, 11f, ColorTranslator.FromHtml("#334155")));
        panel.Controls.Add(Label($"Registro: {AppLog.FilePath}", 9f, ColorTranslator.FromHtml("#64748b")));
        var install = new Button
        {
            Text = "Descargar WebView2 de Microsoft",
            AutoSize = true,
            Padding = new Padding(12, 6, 12, 6),
            FlatStyle = FlatStyle.Flat,
            BackColor = blue,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10f)
        };
        install.Click += (_, _) => Open(WebView2Download);
        var showLog = new LinkLabel
        {
            Text = "Abrir carpeta del registro",
            AutoSize = true,
            Margin = new Padding(0, 14, 0, 0),
            Font = new Font("Segoe UI", 10f)
        };
        showLog.LinkClicked += (_, _) => Open(Path.GetDirectoryName(AppLog.FilePath)!);
        panel.Controls.Add(install);
        panel.Controls.Add(showLog);

        // The 50% outer rows and columns keep the auto-sized panel centred in the middle cell at
        // any window size.
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3 };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        host.Controls.Add(panel, 1, 1);
        Controls.Add(host);
    }

    internal static Label Label(string text, float size, Color color, FontStyle style = FontStyle.Regular) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(556, 0),
        Margin = new Padding(0, 0, 0, 14),
        Font = new Font("Segoe UI", size, style),
        ForeColor = color
    };

    private static void Open(string target)
    {
        try
        {
            // .NET defaults UseShellExecute to false. It is needed so a web address opens in the
            // browser and a folder opens in Explorer.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            AppLog.Write("WARN", "Ventana", $"No se pudo abrir {target}: {ex.Message}");
        }
    }
}
