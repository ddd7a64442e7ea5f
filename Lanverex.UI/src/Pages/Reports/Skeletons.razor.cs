/*
 * Renders Rows MudSkeleton placeholders in sequence, each given a fixed Height of 34px.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Lanverex.UI.Pages.Reports;

public class Skeletons : ComponentBase
{
    [Parameter] public int Rows { get; set; } = 5;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Zero or negative Rows renders nothing, and the default of 5 renders five skeletons.
        for (int row = 0; row < Rows; row++)
        {
            builder.OpenComponent<MudSkeleton>(0);
            builder.AddComponentParameter(1, "Height", "34px");
            builder.CloseComponent();
        }
    }
}
