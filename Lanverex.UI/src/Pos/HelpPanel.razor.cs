/*
 * Renders the keyboard help modal: a button that restarts the guided tour, followed by three grids
 * of key and label pairs. The first grid lists the Shortcuts parameter and then fixed rows written
 * as markup. The second grid lists the static DiningKeys table, and the third lists
 * PaymentPanel.Keys. ShowTourAsync runs State.Close, waits, and then starts the tour.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.UI.Pages.Pos.Caja;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pos;

/// <summary>Atajos del teclado.</summary>
public partial class HelpPanel : ComponentBase
{
    /// <summary>
    /// Defaults to an empty array, so the first grid shows only the fixed rows when no shortcuts
    /// are passed; an explicit null would make the foreach throw.
    /// </summary>
    [Parameter] public Shortcut[] Shortcuts { get; set; } = Array.Empty<Shortcut>();

    [Inject] private Lanverex.UI.Shared.TourService Tour { get; set; } = default!;
    [Inject] private PosState State { get; set; } = default!;

    private async Task ShowTourAsync()
    {
        // Close is called before the tour starts, and the 250 ms delay separates it from
        // Tour.StartAsync, which runs with TourService.Pos and force: true.
        State.Close();
        await Task.Delay(250);
        await Tour.StartAsync(TourService.Pos, force: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PosModal>(0);
        builder.AddComponentParameter(1, "Title", "Atajos de teclado");
        builder.AddComponentParameter(2, "OnClose", EventCallback.Factory.Create(this, State.Close));
        builder.AddComponentParameter(3, "Wide", true);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<MudBlazor.MudButton>(5);
            body.AddComponentParameter(6, "Variant", MudBlazor.Variant.Outlined);
            body.AddComponentParameter(7, "Color", MudBlazor.Color.Primary);
            // StartIcon receives raw SVG path markup rather than an icon name.
            body.AddComponentParameter(8, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 10.9c-.61 0-1.1.49-1.1 1.1s.49 1.1 1.1 1.1c.61 0 1.1-.49 1.1-1.1s-.49-1.1-1.1-1.1zM12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm2.19 12.19L6 18l3.81-8.19L18 6l-3.81 8.19z\"/>");
            body.AddComponentParameter(9, "Class", "mb-3");
            body.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTourAsync));
            body.AddAttribute(11, "ChildContent", (RenderFragment)(label => label.AddContent(12, "Ver el recorrido de la caja")));
            body.CloseComponent();
            body.AddMarkupContent(13, "\n        ");

            body.OpenElement(14, "div");
            body.AddAttribute(15, "class", "help-grid");
            // Each Shortcut contributes its Key inside a kbd element and its Label in a span; the
            // fixed markup rows after the loop always follow the passed shortcuts.
            foreach (var shortcut in Shortcuts)
            {
                body.OpenElement(16, "div");
                body.OpenElement(17, "kbd");
                body.AddContent(18, shortcut.Key);
                body.CloseElement();
                body.OpenElement(19, "span");
                body.AddContent(20, shortcut.Label);
                body.CloseElement();
                body.CloseElement();
            }
            body.AddMarkupContent(21, "<div><kbd>↑ ↓</kbd><span>Moverse entre líneas o resultados</span></div>\n            ");
            body.AddMarkupContent(22, "<div><kbd>Enter</kbd><span>Agregar el código o confirmar</span></div>\n            ");
            body.AddMarkupContent(23, "<div><kbd>Esc</kbd><span>Cerrar o limpiar la búsqueda</span></div>\n            ");
            body.AddMarkupContent(24, "<div><kbd>3*</kbd><span>Cantidad antes del código: 3*7702… o 1,5*ARROZ</span></div>\n            ");
            body.AddMarkupContent(25, "<div><kbd>Ctrl+F1</kbd><span>Repetir el recorrido guiado</span></div>");
            body.CloseElement();
            body.AddMarkupContent(26, "\n        ");

            body.AddMarkupContent(27, "<h3 class=\"help-title\">En Mesas</h3>\n        ");
            // Each grid loop uses its own sequence numbers, so Blazor's diffing keeps the three
            // grids apart even though they produce identical element shapes.
            body.OpenElement(28, "div");
            body.AddAttribute(29, "class", "help-grid");
            // DiningKeys and PaymentPanel.Keys are read as two-part tuples, so each entry becomes
            // one row of a kbd and a span, in array order.
            foreach (var (key, label) in DiningKeys)
            {
                body.OpenElement(30, "div");
                body.OpenElement(31, "kbd");
                body.AddContent(32, key);
                body.CloseElement();
                body.OpenElement(33, "span");
                body.AddContent(34, label);
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
            body.AddMarkupContent(35, "\n        ");

            body.AddMarkupContent(36, "<h3 class=\"help-title\">En el cobro</h3>\n        ");
            body.OpenElement(37, "div");
            body.AddAttribute(38, "class", "help-grid");
            foreach (var (key, label) in PaymentPanel.Keys)
            {
                body.OpenElement(39, "div");
                body.OpenElement(40, "kbd");
                body.AddContent(41, key);
                body.CloseElement();
                body.OpenElement(42, "span");
                body.AddContent(43, label);
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
        }));
        builder.CloseComponent();
    }
}
