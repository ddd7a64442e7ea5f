/*
 * Serves the /reservas route, marked with the "tables.operate" permission. It sets the browser
 * title, shows a header whose subtitle says reserved tables appear on the floor plan one hour
 * ahead, and embeds the reservations board directly.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

[RequirePermission("tables.operate")]
[Route("/reservas")]
public class ReservationsPage : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Lanverex.UI.Shared.BrandHead>(0);
        __builder.AddComponentParameter(1, "Title", (object?)("Reservas"));
        __builder.CloseComponent();
        __builder.AddMarkupContent(2, "\r\n");
        __builder.OpenComponent<global::Lanverex.UI.Shared.PageHeader>(3);
        __builder.AddComponentParameter(4, "Title", (object?)("Reservas"));
        __builder.AddComponentParameter(5, "Subtitle", (object?)("Las mesas reservadas se ven en el plano una hora antes."));
        // This string matches the class attribute; changing one without the other puts them out of
        // step.
        __builder.AddComponentParameter(6, "Permission", (object?)global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("tables.operate"));
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n\r\n");
        // No OnChanged callback is passed here, so changes on the board are not reported to this
        // page.
        __builder.OpenComponent<global::Lanverex.UI.Pages.Restaurant.ReservationsBoard>(8);
        __builder.CloseComponent();
    }
}
