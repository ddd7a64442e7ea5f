/*
 * Renders a MudBlazor dialog for one inventory voucher by building the render tree in code.
 * BuildRenderTree gives MudDialog two fragments. The content fragment is a print-area div holding
 * a facts section and a products table. The actions fragment holds two buttons. Every fragment
 * reads the Voucher parameter at render time, and quantities and money go through PosState
 * helpers. One button opens a document preview using the injected services, and the other closes
 * the cascaded dialog instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;
using PosState = Lanverex.UI.Pos.PosState;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>
/// Detalle de un comprobante de inventario: encabezado, productos y total al costo.
/// </summary>
public class VoucherDetailDialog : ComponentBase
{
    /// <summary>
    /// SVG inner markup passed unchanged as the Icon or StartIcon parameter of FormSection and
    /// MudButton. Nothing in this class parses or changes these strings.
    /// </summary>
    private const string VoucherIcon = "<path d=\"M0,0h24v24H0V0z\" fill=\"none\"/><g><path d=\"M14,9h-4C9.45,9,9,8.55,9,8v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,8.55,14.55,9,14,9z\"/><path d=\"M14,12h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,11.55,14.55,12,14,12z\"/><path d=\"M19.5,3.5L18,2l-1.5,1.5L15,2l-1.5,1.5L12,2l-1.5,1.5L9,2L7.5,3.5L6,2v14H4c-0.55,0-1,0.45-1,1v2c0,1.66,1.34,3,3,3h12 c1.66,0,3-1.34,3-3V2L19.5,3.5z M15,20H6c-0.55,0-1-0.45-1-1v-1h3h4h3V20z M19,19c0,0.55-0.45,1-1,1s-1-0.45-1-1v-2 c0-0.55-0.45-1-1-1h-2h-2H8V5h11V19z\"/><circle cx=\"17\" cy=\"8\" r=\"1\"/><circle cx=\"17\" cy=\"11\" r=\"1\"/></g>";

    private const string ProductsIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M20,2H4C3,2,2,2.9,2,4v3.01C2,7.73,2.43,8.35,3,8.7V20c0,1.1,1.1,2,2,2h14c0.9,0,2-0.9,2-2V8.7c0.57-0.35,1-0.97,1-1.69V4 C22,2.9,21,2,20,2z M14,14h-4c-0.55,0-1-0.45-1-1v0c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v0C15,13.55,14.55,14,14,14z M20,7H4V4 h16V7z\"/></g>";

    private const string DocumentIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2c-.28 0-.5-.22-.5-.5v-5c0-.28.22-.5.5-.5h2c.83 0 1.5.67 1.5 1.5v3zm4-3.75c0 .41-.34.75-.75.75H19v1h.75c.41 0 .75.34.75.75s-.34.75-.75.75H19v1.25c0 .41-.34.75-.75.75s-.75-.34-.75-.75V8c0-.55.45-1 1-1h1.25c.41 0 .75.34.75.75zM9 9.5h1v-1H9v1zM3 6c-.55 0-1 .45-1 1v13c0 1.1.9 2 2 2h13c.55 0 1-.45 1-1s-.45-1-1-1H5c-.55 0-1-.45-1-1V7c0-.55-.45-1-1-1zm11 5.5h1v-3h-1v3z\"/>";

    /// <summary>
    /// Static header added as a single markup frame. Its five columns must stay in step with the
    /// five td cells each body row writes, and with the footer's colspan of 4 plus one total cell.
    /// </summary>
    private const string LinesHeader = "<thead><tr><th>Código</th><th>Producto</th><th class=\"num\">Cantidad</th><th class=\"num\">Costo unit.</th><th class=\"num\">Total</th></tr></thead>";

    /// <summary>
    /// Supplied by the enclosing MudBlazor dialog. CloseDialog calls Close on it, so the component
    /// only works when shown through the dialog service.
    /// </summary>
    [CascadingParameter] public IMudDialogInstance Dialog { get; set; } = null!;
    /// <summary>
    /// EditorRequired only raises a build-time warning. Every render fragment dereferences Voucher,
    /// so the caller must supply it.
    /// </summary>
    [Parameter, EditorRequired] public VoucherDto Voucher { get; set; } = null!;
    [Inject] private IDesignedDocumentsClient Designs { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the diff can match frames between renders. Each
        // RenderFragment method starts its own sequence space at 0.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "nx-print-area");

        builder.OpenComponent<FormSection>(2);
        builder.AddComponentParameter(3, "Title", "Comprobante");
        builder.AddComponentParameter(4, "Icon", VoucherIcon);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderFacts);
        builder.CloseComponent();

        // Whitespace between the two sections. It keeps the same spacing the markup would have
        // between the section elements.
        builder.AddMarkupContent(6, "\r\n            ");

        builder.OpenComponent<FormSection>(7);
        builder.AddComponentParameter(8, "Title", "Productos");
        builder.AddComponentParameter(9, "Icon", ProductsIcon);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)RenderLines);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderFacts(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "nx-facts");
        AddFact(builder, 2, "Número", Voucher.Number);
        // OccurredUtc is converted to business time first, then formatted with "g" (short date
        // plus short time) in the current culture.
        AddFact(builder, 3, "Fecha", BusinessTime.ToBusinessTime(Voucher.OccurredUtc).ToString("g"));
        AddFact(builder, 4, "Concepto", VoucherConcepts.Label(Voucher.Concept));
        AddFact(builder, 5, "Bodega", Voucher.Warehouse);
        AddFact(builder, 6, "Registró", Voucher.User);
        // Observations are added only when Notes has visible text. Null, empty or "   " leaves the
        // row out entirely.
        if (!string.IsNullOrWhiteSpace(Voucher.Notes))
        {
            AddFact(builder, 7, "Observaciones", Voucher.Notes);
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps each dt/dd pair in a region, so the inner sequences 0 to 3 can repeat on every call.
    /// The caller's distinct sequence (2 to 7) keeps the pairs apart. Value is typed as object, so
    /// non-string values are rendered by AddContent's object overload.
    /// </summary>
    private static void AddFact(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "dt");
        builder.AddContent(1, label);
        builder.CloseElement();
        builder.OpenElement(2, "dd");
        builder.AddContent(3, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderLines(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudSimpleTable>(0);
        builder.AddComponentParameter(1, "Dense", true);
        builder.AddComponentParameter(2, "Elevation", 0);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderLinesTable);
        builder.CloseComponent();
    }

    private void RenderLinesTable(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, LinesHeader);

        builder.OpenElement(1, "tbody");
        // Every row reuses sequences 2 to 16 and no key is set. Rows are therefore diffed by
        // position, so a reordered list updates cell contents in place rather than moving rows.
        foreach (VoucherLineDto line in Voucher.Lines)
        {
            builder.OpenElement(2, "tr");

            builder.OpenElement(3, "td");
            builder.AddContent(4, line.Code);
            builder.CloseElement();

            builder.OpenElement(5, "td");
            builder.AddContent(6, line.Name);
            // Appends the lot only when LotNumber is not null. For example, lot "A12" shows " ·
            // lote A12" after the name; otherwise an empty string is added so the sequence stays
            // present.
            builder.AddContent(7, line.LotNumber is { } lot ? " · lote " + lot : "");
            builder.CloseElement();

            builder.OpenElement(8, "td");
            builder.AddAttribute(9, "class", "num");
            builder.AddContent(10, PosState.Qty(line.Quantity));
            builder.CloseElement();

            builder.OpenElement(11, "td");
            builder.AddAttribute(12, "class", "num nx-money");
            builder.AddContent(13, PosState.Money(line.UnitCost));
            builder.CloseElement();

            builder.OpenElement(14, "td");
            builder.AddAttribute(15, "class", "num nx-money");
            builder.AddContent(16, PosState.Money(line.Total));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        // The footer shows Voucher.Total as the DTO carries it, not a sum of the rows. A mismatch
        // between lines and header total would appear as is.
        builder.OpenElement(17, "tfoot");
        builder.OpenElement(18, "tr");
        // The first four columns merge into one label cell, so the total sits under the Total
        // column.
        builder.AddMarkupContent(19, "<td colspan=\"4\" class=\"num\"><strong>Total al costo</strong></td>");
        builder.OpenElement(20, "td");
        builder.AddAttribute(21, "class", "num nx-money");
        builder.OpenElement(22, "strong");
        builder.AddContent(23, PosState.Money(Voucher.Total));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "StartIcon", DocumentIcon);
        // Creating the callback with this as receiver makes the component re-render after the
        // handler finishes. For async handlers, this happens once the returned task completes.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDocumentAsync));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Ver documento")));
        builder.CloseComponent();

        builder.AddMarkupContent(4, "\r\n        ");

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "Variant", Variant.Filled);
        builder.AddComponentParameter(7, "Color", Color.Primary);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cerrar")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Delegates to DocumentPreview, passing the injected dialog service, the designs client and
    /// the current voucher. The event callback awaits the returned task.
    /// </summary>
    private Task ShowDocumentAsync() => DocumentPreview.VoucherAsync(Dialogs, Designs, Voucher);

    /// <summary>
    /// Closes the dialog without a result value, so whoever awaits the dialog gets no data back.
    /// </summary>
    private void CloseDialog() => Dialog.Close();
}
