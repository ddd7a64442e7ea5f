using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;

namespace Lanverex.App.Desktop;

/// <summary>
/// Ventana propia de la pantalla del cliente: el monitor entero, sin la barra de título.
/// </summary>
internal sealed class CustomerDisplayForm : Form
{
    public Guid RegisterId { get; }

    public CustomerDisplayForm(IServiceProvider services, Guid registerId)
    {
        RegisterId = registerId;
        Text = "Pantalla del cliente";
        Icon = MainForm.Instance?.Icon;
        // Manual placement keeps the Bounds that Place sets, instead of letting Windows choose a
        // position.
        StartPosition = FormStartPosition.Manual;

        // Va pintada por la ruta /visor con la caja de esta pantalla.
        Controls.Add(MainForm.CreateWebView(services, $"/visor?caja={registerId}"));
        Place();
    }

    /// <summary>En el monitor entero donde no estaba el mostrador; si solo hay uno, centrada en él.</summary>
    private void Place()
    {
        try
        {
            var main = MainForm.Instance;
            var mainScreen = main != null ? Screen.FromControl(main) : Screen.PrimaryScreen;
            // With three or more monitors, this takes the first screen in AllScreens that is not
            // the counter's.
            var other = Screen.AllScreens.FirstOrDefault(s => !s.Equals(mainScreen));
            if (other != null)
            {
                FormBorderStyle = FormBorderStyle.None;
                Bounds = other.Bounds;
                return;
            }

            // mainScreen is null only when there is no main form and no primary screen. In that
            // case the first listed screen is used.
            var area = (mainScreen ?? Screen.AllScreens[0]).WorkingArea;
            var width = Math.Min(1024, area.Width);
            var height = Math.Min(700, area.Height);
            // This centres the window. For example, a 1366×728 work area at the origin gives a
            // 1024×700 window at (171, 14).
            Bounds = new Rectangle(area.X + (area.Width - width) / 2,
                area.Y + (area.Height - height) / 2, width, height);
        }
        catch (Exception ex)
        {
            // A placement failure is only logged, and the window still opens wherever it ended up.
            AppLog.Write("WARN", "Visor", $"No se pudo ubicar la pantalla del cliente: {ex.Message}");
        }
    }
}
