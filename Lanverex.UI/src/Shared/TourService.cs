using MudBlazor;
using Lanverex.UI.Theming;

namespace Lanverex.UI.Shared;

/// <summary>
/// The guided tours: each step is shown in turn with its title and description; the first run of a
/// tour is remembered on this device so it starts by itself only once.
/// </summary>
public sealed class TourService(IDialogService dialogs, IUiPreferenceStore prefs)
{
    /// <summary>The tour of the till.</summary>
    public static readonly TourDefinition Pos = new("pos",
    [
        new(".pos-input", "Buscar o escanear", "Escriba el nombre o el código, o pase el lector: el producto entra a la venta. Con 3* antes del código se venden tres."),
        new(".pos-lines", "La venta", "Las líneas de la venta. Con ↑ y ↓ se elige una; Supr la quita."),
        new(".pos-pay", "Cobrar", "Abre el cobro: efectivo, tarjeta o varios medios a la vez, con el cambio a la vista."),
        new(".pos-secondary", "Más acciones", "Clientes, ventas en espera, devoluciones y el cierre de caja."),
        new("", "Atajos", "Ctrl+F1 repite este recorrido; la ayuda de la caja lista todas las teclas.")
    ]);

    /// <summary>Runs the tour; unless forced, only when this device has not seen it yet.</summary>
    public async Task StartAsync(TourDefinition tour, bool force = false)
    {
        var key = "tour." + tour.Key;
        if (!force && await prefs.GetAsync(key) == "1") return;
        await prefs.SetAsync(key, "1");
        for (var i = 0; i < tour.Steps.Count; i++)
        {
            var step = tour.Steps[i];
            var last = i == tour.Steps.Count - 1;
            var next = await dialogs.ShowMessageBoxAsync(step.Title, step.Description,
                yesText: last ? "Listo" : "Siguiente", cancelText: last ? null : "Cerrar");
            if (next != true) return;
        }
    }
}
