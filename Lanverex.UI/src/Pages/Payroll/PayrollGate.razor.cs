/*
 * Holds child content to render and injects brand state and the client session for the component.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Payroll;

public partial class PayrollGate
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Inject] private BrandState Brand { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
}
