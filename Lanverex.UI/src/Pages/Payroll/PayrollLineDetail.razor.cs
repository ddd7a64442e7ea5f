/*
 * Component parameters: one required payroll line and a ShowEmployer flag that defaults to true.
 */
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pages.Payroll;

public partial class PayrollLineDetail
{
    [Parameter, EditorRequired] public PayrollLineDto Line { get; set; } = null!;
    [Parameter] public bool ShowEmployer { get; set; } = true;
}
