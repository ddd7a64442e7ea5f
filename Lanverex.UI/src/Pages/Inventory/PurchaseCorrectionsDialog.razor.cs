/*
 * Shows the correction history of one purchase inside a MudBlazor dialog. On initialization it
 * fetches the corrections for PurchaseId from the injected client. While that request is pending,
 * _items stays null and the content shows an indeterminate progress bar. Once the request
 * completes, the content shows a table with one row per correction. An ApiException puts its
 * message into _error and an empty list into _items. A single Close button dismisses the dialog
 * through the cascaded dialog instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.Text.Json;
using Lanverex.Contracts;
using Lanverex.Domain;
using Lanverex.UI;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

public class PurchaseCorrectionsDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public Guid PurchaseId { get; set; }

    [Inject] private IPurchaseCorrectionClient Corrections { get; set; } = null!;

    /// <summary>
    /// Null means "still loading", and RenderContent branches on exactly that, so it must be set to
    /// non-null on every completion path.
    /// </summary>
    private IReadOnlyList<PurchaseCorrectionDto>? _items;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _items = await Corrections.GetPurchaseCorrectionsAsync(PurchaseId);
        }
        catch (ApiException ex)
        {
            _error = ex.Message;
            // Without this assignment a failed load would leave _items null and the progress bar
            // would spin forever beside the error.
            _items = Array.Empty<PurchaseCorrectionDto>();
        }
    }

    /// <summary>
    /// Render-tree sequence numbers are hand-assigned and unique across all fragments. They must
    /// stay fixed per source position so Blazor's diffing can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(30, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (_items is null)
        {
            builder.OpenComponent<MudProgressLinear>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.AddComponentParameter(4, "Color", Color.Primary);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudSimpleTable>(5);
            builder.AddComponentParameter(6, "Dense", true);
            builder.AddComponentParameter(7, "Elevation", 0);
            builder.AddComponentParameter(8, "Class", "nx-grid");
            builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderTable);
            builder.CloseComponent();
        }

        // Rendered in both the loading and loaded states, with _error possibly null.
        builder.OpenComponent<ErrorNotice>(28);
        builder.AddComponentParameter(29, "Message", _error);
        builder.CloseComponent();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(10, "<thead><tr><th>#</th><th>Fecha</th><th>Usuario</th><th>Motivo</th><th>Qué cambió</th></tr></thead>\n                ");
        builder.OpenElement(11, "tbody");
        // The null-forgiving operator holds because RenderTable is only reached from the branch
        // where _items is non-null.
        foreach (var item in _items!)
        {
            const string gap = "\n                            ";
            // A non-null AuthorizedBy of "X" yields " · autorizó X", which is appended right after
            // the user name. A null AuthorizedBy yields an empty string.
            var authorized = item.AuthorizedBy is { } who ? " · autorizó " + who : "";

            builder.OpenElement(12, "tr");

            builder.OpenElement(13, "td");
            builder.AddContent(14, item.Sequence);
            builder.CloseElement();
            builder.AddMarkupContent(15, gap);

            builder.OpenElement(16, "td");
            // Converts the UTC timestamp with BusinessTime before formatting. The format is
            // day/month/year with a 12-hour clock, and the AM/PM text comes from the current
            // culture.
            builder.AddContent(17, BusinessTime.ToBusinessTime(item.OccurredUtc).ToString("dd/MM/yyyy h:mm tt"));
            builder.CloseElement();
            builder.AddMarkupContent(18, gap);

            builder.OpenElement(19, "td");
            builder.AddContent(20, item.User);
            builder.AddContent(21, authorized);
            builder.CloseElement();
            builder.AddMarkupContent(22, gap);

            builder.OpenElement(23, "td");
            builder.AddContent(24, item.Reason);
            builder.CloseElement();
            builder.AddMarkupContent(25, gap);

            builder.OpenElement(26, "td");
            builder.AddContent(27, item.Summary);
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(31);
        builder.AddComponentParameter(32, "Variant", Variant.Filled);
        builder.AddComponentParameter(33, "Color", Color.Primary);
        // Closes the dialog without passing any result data.
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
        builder.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddContent(36, "Cerrar")));
        builder.CloseComponent();
    }
}
