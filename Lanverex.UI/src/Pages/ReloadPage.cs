using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components;
namespace Lanverex.UI.Pages;

[Microsoft.AspNetCore.Components.Route("/recargar")]
public class ReloadPage : Microsoft.AspNetCore.Components.ComponentBase
{
    // Destino a restaurar (/login, /setup…).
    [Microsoft.AspNetCore.Components.SupplyParameterFromQuery(Name = "a")]
    public string? Target { get; set; }

    protected override void OnInitialized()
    {
        // `a` sin barra inicial para que quede relativo al <base>, que en
        // una instalación por subruta ("/tienda/") también incluye la
        // barra final: a "a" se le antepone la subruta (/tienda/a).
        // Destino inválido => vuelve a la app desde la raíz, sin importar
        // desde qué subruta se recargó: base + "home" = /tienda/home.
        var t = Target is { Length: > 0 } s && s.StartsWith('/') && !s.StartsWith("//") && !s.StartsWith("/\\") ? s.TrimStart('/') : "home";
        // replace swaps out the "/recargar" history entry, so pressing Back does not land here
        // again and bounce forward.
        Nav.NavigateTo(t, forceLoad: false, replace: true);
    }

    [Inject] private NavigationManager Nav { get; set; } = default!;
}
