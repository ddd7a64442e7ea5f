/*
 * Renders a read-only MudBlazor dialog that shows one antifraud record as a list of labelled
 * fields, followed by a product table when the record has items. The render tree is built by hand
 * in BuildRenderTree. The outer MudDialog receives two render fragments, DialogContent and
 * DialogActions, and the cascaded dialog instance is used only by the close button. Optional
 * fields add their label and value only when they have a value, and the free-text details appear
 * only when there are no items.
 */
#pragma warning disable BL0007 // MudDialog se recibe por cascada, no por [Parameter]
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Ventana emergente con el detalle de un registro de antifraude.</summary>
public class AntifraudDetailDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the MudBlazor dialog host that shows this component, not by the caller; the
    /// close button calls Close on it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    // <summary>Fila a detallar.</summary>
    [Parameter, EditorRequired] public AntifraudRowDto Row { get; set; } = default!;

    /// <summary>
    /// Every node has a fixed sequence number that the renderer uses to diff between renders, so
    /// each conditional branch keeps its own numbers and any new node needs a number not already
    /// used.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "dl");
            content.AddAttribute(3, "class", "nx-af-dl");

            content.AddMarkupContent(4, "<dt>Fecha</dt>");
            content.OpenElement(5, "dd");
            // OccurredUtc is converted to business time before formatting; the pattern uses a
            // 12-hour clock with the culture's AM/PM designator, for example 2:07:09 PM rather
            // than 14:07:09.
            var occurred = BusinessTime.ToBusinessTime(Row.OccurredUtc);
            content.AddContent(6, occurred.ToString("dd/MM/yyyy h:mm:ss tt"));
            content.CloseElement();
            content.AddMarkupContent(7, "\n            ");

            content.AddMarkupContent(8, "<dt>Caja</dt>");
            content.OpenElement(9, "dd");
            // A null Register is replaced by a fixed explanation. The branch follows it after a
            // middle dot only when Branch is non-null, so it can appear after either text.
            content.AddContent(10, Row.Register ?? "Sin caja registrada (equipo sin turno abierto, o registro anterior a Antifraude)");
            var branch = Row.Branch;
            content.AddContent(11, branch != null ? " · " + branch : "");
            content.CloseElement();
            content.AddMarkupContent(12, "\n            ");

            content.AddMarkupContent(13, "<dt>Lo hizo</dt>");
            content.OpenElement(14, "dd");
            content.AddContent(15, Row.User);
            content.CloseElement();

            var seller = Row.Seller;
            if (seller != null)
            {
                content.AddMarkupContent(16, "<dt>Vendedor o mesero</dt>");
                content.OpenElement(17, "dd");
                content.AddContent(18, seller);
                content.CloseElement();
            }

            content.AddMarkupContent(19, "<dt>Autorizó</dt>\n            ");
            content.OpenElement(20, "dd");
            string authorizedText;
            // A supervisor is credited only when AuthorizedById is set and differs from UserId, or
            // UserId is null. With authorizer A and actor B, the text is the authorizer's name
            // with the PIN note. With A and A, the actor approved their own action, so it falls
            // through: Nadie rechazada if Action is auth.supervisor_denied, otherwise Nadie con
            // permiso.
            if (Row.AuthorizedById is Guid authorizerId && (Row.UserId is not Guid userId || authorizerId != userId))
                authorizedText = Row.AuthorizedBy + " (con su PIN de supervisor)";
            else if (Row.Action == "auth.supervisor_denied")
                authorizedText = "Nadie: la autorización se rechazó";
            else
                authorizedText = "Nadie: quien lo hizo tenía el permiso";
            content.AddContent(21, authorizedText);
            content.CloseElement();

            var reference = Row.Reference;
            if (reference != null)
            {
                content.AddMarkupContent(22, "<dt>Documento o cuenta</dt>");
                content.OpenElement(23, "dd");
                content.AddContent(24, reference);
                content.CloseElement();
            }

            var reason = Row.Reason;
            if (reason != null)
            {
                content.AddMarkupContent(25, "<dt>Motivo</dt>");
                content.OpenElement(26, "dd");
                content.AddContent(27, reason);
                content.CloseElement();
            }

            // A null amount and a zero amount both hide the Valor row, while a negative amount is
            // shown through PosState.Money.
            if (Row.Amount is decimal amount && amount != 0m)
            {
                content.AddMarkupContent(28, "<dt>Valor</dt>");
                content.OpenElement(29, "dd");
                content.OpenElement(30, "strong");
                content.AddContent(31, PosState.Money(amount));
                content.CloseElement();
                content.CloseElement();
            }

            var terminal = Row.Terminal;
            if (terminal != null)
            {
                content.AddMarkupContent(32, "<dt>Equipo</dt>");
                content.OpenElement(33, "dd");
                content.AddContent(34, terminal);
                content.CloseElement();
            }

            // These two flags add constant warning texts as raw markup, separately from each
            // other, so a record can show both.
            if (Row.AfterPreBill)
            {
                content.AddMarkupContent(35, "<dt>Atención</dt>");
                content.AddMarkupContent(36, "<dd class=\"nx-text-danger\">La cuenta ya tenía la precuenta impresa: lo cobrado pudo no coincidir con lo registrado.</dd>");
            }

            if (Row.Offline)
            {
                content.AddMarkupContent(37, "<dt>Sin conexión</dt>");
                content.AddMarkupContent(38, "<dd>Se hizo en la caja sin conexión y llegó al servidor después, con la hora del equipo.</dd>");
            }

            // Items take precedence over Details, and Details is shown only for records without
            // items. Count is read directly, so Items is expected to be non-null.
            if (Row.Items.Count == 0)
            {
                var details = Row.Details;
                if (details != null)
                {
                    content.AddMarkupContent(39, "<dt>Detalle</dt>");
                    content.OpenElement(40, "dd");
                    content.AddContent(41, details);
                    content.CloseElement();
                }
            }

            // Closes the definition list before the table, so the table renders after the list and
            // not inside one of its entries.
            content.CloseElement();

            if (Row.Items.Count > 0)
            {
                // The table is dense, has no elevation and has a top margin class so that it is
                // separated from the list above.
                content.OpenComponent<MudSimpleTable>(42);
                content.AddComponentParameter(43, "Dense", true);
                content.AddComponentParameter(44, "Elevation", 0);
                content.AddComponentParameter(45, "Class", "mt-3");
                content.AddAttribute(46, "ChildContent", (RenderFragment)(table =>
                {
                    table.AddMarkupContent(47, "<thead><tr><th>Producto</th><th style=\"text-align:right\">Cantidad</th><th style=\"text-align:right\">Precio</th><th style=\"text-align:right\">Total</th></tr></thead>\n                ");
                    table.OpenElement(48, "tbody");
                    // Each row reuses the same sequence numbers on every iteration and sets no
                    // key, so rows are matched by position when the list re-renders.
                    foreach (AntifraudItemDto item in Row.Items)
                    {
                        table.OpenElement(49, "tr");

                        table.OpenElement(50, "td");
                        // Code and name are added as text content, so they are escaped, and the
                        // dot between them is inserted as markup.
                        table.AddContent(51, item.Code);
                        table.AddMarkupContent(52, " · ");
                        table.AddContent(53, item.Name);
                        table.CloseElement();
                        table.AddMarkupContent(54, "\n                            ");

                        table.OpenElement(55, "td");
                        table.AddAttribute(56, "style", "text-align:right");
                        // Quantity goes through PosState.Qty and prices through PosState.Money.
                        // Total comes from the item itself and is not recomputed from quantity
                        // times unit price.
                        table.AddContent(57, PosState.Qty(item.Quantity));
                        table.CloseElement();
                        table.AddMarkupContent(58, "\n                            ");

                        table.OpenElement(59, "td");
                        table.AddAttribute(60, "style", "text-align:right");
                        table.AddContent(61, PosState.Money(item.UnitPrice));
                        table.CloseElement();
                        table.AddMarkupContent(62, "\n                            ");

                        table.OpenElement(63, "td");
                        table.AddAttribute(64, "style", "text-align:right");
                        table.AddContent(65, PosState.Money(item.Total));
                        table.CloseElement();

                        table.CloseElement();
                    }
                    table.CloseElement();
                }));
                content.CloseComponent();
            }
        }));
        builder.AddAttribute(66, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(67);
            // The callback is created with this component as its receiver, so the component
            // re-renders after the click. Close is called without a result value.
            actions.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close()));
            actions.AddAttribute(69, "ChildContent", (RenderFragment)(label => label.AddContent(70, "Cerrar")));
            actions.CloseComponent();
        }));
        // Closes the MudDialog component opened at the start, and the two fragments are attached
        // to it as its content and action slots.
        builder.CloseComponent();
    }
}
