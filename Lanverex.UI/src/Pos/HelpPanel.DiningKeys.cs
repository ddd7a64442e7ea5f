/*
 * Holds the key and label pairs for the dining-room screen, which HelpPanel.BuildRenderTree lists
 * under the En Mesas heading in array order; the entries are display text only and bind no keys.
 */
using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pos;

/// <summary>Las teclas que sirven en el salón de mesas.</summary>
public partial class HelpPanel
{
    private static readonly (string Key, string Label)[] DiningKeys =
    {
        ("F2", "Buscar en la carta"),
        ("F4", "Acciones de la línea elegida"),
        ("F11", "Cambiar el precio de la línea elegida"),
        ("F9", "Cobrar la cuenta"),
        ("Supr", "Quitar la línea elegida"),
        ("+ −", "Sumar o restar una unidad a lo que no ha salido a cocina"),
        ("Esc", "Volver al salón"),
        ("F1 · F8 · F10 · F12", "Ayuda, reimprimir, cajón y caja, como en el mostrador"),
    };
}
