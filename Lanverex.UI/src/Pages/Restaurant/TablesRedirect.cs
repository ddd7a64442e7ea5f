using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Compatibilidad: /mesas ahora es la Caja, en modo mesas.
/// </summary>
[Route("/mesas")]
[Route("/mesas/cuenta/{OrderId:guid}")]
public class TablesRedirect : ComponentBase
{
    [Parameter] public Guid? OrderId { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = default!;

    /// <summary>
    /// The order id from the old link is accepted but dropped. Replace keeps the old URL out of
    /// history.
    /// </summary>
    protected override void OnInitialized() => Nav.NavigateTo("caja?modo=mesas", replace: true);
}
