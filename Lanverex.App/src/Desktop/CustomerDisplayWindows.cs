using System.Windows.Forms;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.App.Desktop;

/// <summary>Abre la pantalla del cliente en una ventana aparte.</summary>
internal sealed class CustomerDisplayWindows : ICustomerDisplayWindow
{
    private readonly IServiceProvider _services;
    private CustomerDisplayForm? _open;

    public CustomerDisplayWindows(IServiceProvider services) => _services = services;
    /// <summary>Siempre disponible.</summary>
    public bool IsAvailable => true;

    /// <summary>Abre la pantalla del cliente de una caja; si ya está abierta para esa misma caja, la reutiliza.</summary>
    public void Open(Guid registerId)
    {
        OnUiThread(() =>
        {
            // The IsDisposed check keeps a disposed form that is still referenced from being
            // activated.
            if (_open is { IsDisposed: false } current && current.RegisterId == registerId)
            {
                current.Activate(); // mismo caja: no se reabre ni parpadea
                return;
            }
            _open?.Close();
            _open = new CustomerDisplayForm(_services, registerId);
            // Al cerrarse se suelta la referencia, si sigue siendo esta ventana.
            _open.FormClosed += (sender, _) => { if (_open == sender) _open = null; };
            _open.Show();
        });
    }

    /// <summary>Cierra la pantalla del cliente abierta.</summary>
    public void CloseAll()
    {
        OnUiThread(() => _open?.Close());
    }

    /// <summary>Ejecuta la acción en el hilo de la interfaz.</summary>
    private static void OnUiThread(Action action)
    {
        var main = MainForm.Instance;
        // Without a main form or its handle, the action runs on the calling thread. Otherwise
        // BeginInvoke returns before the action runs.
        if (main is not null && main.IsHandleCreated && main.InvokeRequired)
        {
            main.BeginInvoke(action);
        }
        else
        {
            action();
        }
    }}
