using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pos;

/// <summary>Vista previa del tiquete en un lienzo de fuente monoespaciada.</summary>
public partial class TicketPreview : ComponentBase
{
    /// <summary>
    /// Shown inside pre, so spacing and line breaks stay as given.
    /// </summary>
    [Parameter] public string? Text { get; set; }
}
