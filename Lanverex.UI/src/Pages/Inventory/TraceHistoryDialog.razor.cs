/*
 * Loads the trace history of either a serial or a lot through the injected inventory client, once
 * when the component initializes, and renders it in a MudDialog built directly with a
 * RenderTreeBuilder. The loading flag, the fetched DTO and any API error message are kept in
 * fields, and BuildRenderTree reads them on every render. While loading it shows a progress bar;
 * after that it shows the serial view or the lot view. Both views use Events for the movement
 * table and Hidden for the count of movements the user may not see. The dialog closes only through
 * its Cerrar button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Inventory;

/// <summary>Reconstructed history of a batch or serial over time.</summary>
public class TraceHistoryDialog : ComponentBase
{
    /// <summary>
    /// Raw SVG markup strings passed as the Icon parameter of the FormSection headers. HistoryIcon
    /// is shared by the serial and lot history sections.
    /// </summary>
    private const string SerialIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><path d=\"M15,21h-2v-2h2V21z M13,14h-2v5h2V14z M21,12h-2v4h2V12z M19,10h-2v2h2V10z M7,12H5v2h2V12z M5,10H3v2h2V10z M12,5h2V3h-2V5 z M4.5,4.5v3h3v-3H4.5z M8,9H4C3.45,9,3,8.55,3,8V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,8.55,8.55,9,8,9z M4.5,16.5v3h3v-3 H4.5z M8,21H4c-0.55,0-1-0.45-1-1v-4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C9,20.55,8.55,21,8,21z M16.5,4.5v3h3v-3H16.5z M20,9 h-4c-0.55,0-1-0.45-1-1V4c0-0.55,0.45-1,1-1h4c0.55,0,1,0.45,1,1v4C21,8.55,20.55,9,20,9z M19,19v-3l-4,0v2h2v3h4v-2H19z M17,12 l-4,0v2h4V12z M13,10H7v2h2v2h2v-2h2V10z M14,9V7h-2V5h-2v4L14,9z M6.75,5.25h-1.5v1.5h1.5V5.25z M6.75,17.25h-1.5v1.5h1.5V17.25z M18.75,5.25h-1.5v1.5h1.5V5.25z\"/>";

    private const string HistoryIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M13.26 3C8.17 2.86 4 6.95 4 12H2.21c-.45 0-.67.54-.35.85l2.79 2.8c.2.2.51.2.71 0l2.79-2.8c.31-.31.09-.85-.36-.85H6c0-3.9 3.18-7.05 7.1-7 3.72.05 6.85 3.18 6.9 6.9.05 3.91-3.1 7.1-7 7.1-1.61 0-3.1-.55-4.28-1.48-.4-.31-.96-.28-1.32.08-.42.42-.39 1.130.08 1.49C9 20.29 10.91 21 13 21c5.05 0 9.14-4.17 9-9.26-.13-4.69-4.05-8.61-8.74-8.74zm-.51 5c-.41 0-.75.34-.75.75v3.68c0 .35.19.68.49.86l3.12 1.85c.36.21.82.09 1.03-.26.21-.36.09-.82-.26-1.03l-2.88-1.71v-3.4c0-.4-.34-.74-.75-.74z\"/>";

    private const string LotIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9.84 16.47l1.91-1.91 1.91 1.91c.29.29.77.29 1.06 0 .29-.29.29-.77 0-1.06l-1.91-1.91 1.91-1.91c.29-.29.29-.77 0-1.06-.29-.29-.77-.29-1.06 0l-1.91 1.91-1.91-1.91c-.29-.29-.77-.29-1.06 0-.29.29-.29.77 0 1.06l1.91 1.91-1.91 1.91c-.29.29-.29.77 0 1.06.29.29.77.29 1.06 0zM19 3h-1V2c0-.55-.45-1-1-1s-1 .45-1 1v1H8V2c0-.55-.45-1-1-1s-1 .45-1 1v1H5c-1.11 0-1.99.9-1.99 2L3 19c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zm-1 16H6c-.55 0-1-.45-1-1V8h14v10c0 .55-.45 1-1 1z\"/>";

    /// <summary>
    /// This starts as true, so the first render, which happens before the awaited call finishes,
    /// shows the progress bar instead of an empty view.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// OnInitializedAsync takes only one branch, so at most one of _serial and _lot is set. _error
    /// holds the ApiException message and stays null when loading succeeds.
    /// </summary>
    private SerialHistoryDto?  _serial;
    private LotHistoryDto?     _lot;
    private string?            _error;

    /// <summary>
    /// Cascaded by the MudBlazor dialog host. It is used only to close the dialog from the action
    /// button.
    /// </summary>
    [CascadingParameter] public IMudDialogInstance Dialog { get; set; } = null!;
    /// <summary>
    /// When both ids are supplied, SerialId wins and LotId is ignored. When neither is supplied,
    /// nothing is fetched.
    /// </summary>
    [Parameter] public Guid? SerialId { get; set; }
    [Parameter] public Guid? LotId    { get; set; }

    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        // Only ApiException is caught and turned into _error; any other exception escapes. The
        // finally block clears _loading on success and on a caught error alike, so the progress
        // bar never stays up after a handled failure.
        try
        {
            if (SerialId is { } serialId)
            {
                _serial = await Inventory.GetSerialHistoryAsync(serialId);
            }
            else if (LotId is { } lotId)
            {
                _lot = await Inventory.GetLotHistoryAsync(lotId);
            }
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    /// <summary>
    /// Maps the serial status to its Spanish label. For example, Sold with SaleNumber "F-12" gives
    /// "Vendida (F-12)", and Sold with a null SaleNumber gives plain "Vendida". Any status without
    /// its own case falls through to "Dada de baja".
    /// </summary>
    private static string SerialLabel(SerialDto s) => s.Status switch
    {
        SerialState.InStock    => $"En {s.Warehouse}",
        SerialState.Sold       => $"Vendida{(s.SaleNumber is null ? "" : $" ({s.SaleNumber})")}",
        SerialState.Returned   => $"Devuelta ({s.Warehouse})",
        SerialState.InTransit => "En traslado",
        _                      => "Dada de baja",
    };

    /// <summary>
    /// Sequence numbers are fixed per source position, because Blazor diffs frames by them; they
    /// must not be computed at runtime. The content fragment, RenderSerial, RenderLot and the
    /// actions fragment use separate numeric ranges.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // The error notice is added on every render. It receives _error, which is null unless
            // the load threw, and the way a null message is displayed is left to ErrorNotice.
            content.OpenComponent<ErrorNotice>(2);
            content.AddComponentParameter(3, "Message", _error);
            content.AddComponentParameter(4, "Title", "No se pudo cargar la historia");
            content.CloseComponent();

            // The early return keeps either view from rendering while the request is in flight.
            if (_loading)
            {
                content.OpenComponent<MudProgressLinear>(5);
                content.AddComponentParameter(6, "Indeterminate", true);
                content.AddComponentParameter(7, "Color", Color.Primary);
                content.CloseComponent();
                return;
            }

            // The serial view is checked before the lot view. If neither DTO is set, for example
            // after a failed load or with no id, the content ends after the error notice.
            if (_serial is { } serial)
            {
                RenderSerial(content, serial);
                return;
            }

            if (_lot is { } lot)
            {
                RenderLot(content, lot);
            }
        }));
        builder.AddAttribute(80, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(81);
            actions.AddComponentParameter(82, "Variant", Variant.Filled);
            actions.AddComponentParameter(83, "Color", Color.Primary);
            // Closes the dialog without passing a result back to the caller.
            actions.AddComponentParameter(84, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Dialog.Close()));
            actions.AddAttribute(85, "ChildContent", (RenderFragment)(label => label.AddContent(86, "Cerrar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the serial's facts list, then each note as its own info alert, then the history
    /// table without the quantity and balance columns.
    /// </summary>
    private void RenderSerial(RenderTreeBuilder builder, SerialHistoryDto s)
    {
        builder.OpenComponent<FormSection>(8);
        builder.AddComponentParameter(9, "Title", "Serie");
        builder.AddComponentParameter(10, "Icon", SerialIcon);
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(facts =>
        {
            facts.OpenElement(12, "dl");
            facts.AddAttribute(13, "class", "nx-facts");

            facts.AddMarkupContent(14, "<dt>Serie</dt>");
            facts.OpenElement(15, "dd");
            facts.OpenElement(16, "strong");
            facts.AddContent(17, s.Serial.Serial);
            facts.CloseElement();
            facts.CloseElement();

            facts.AddMarkupContent(19, "<dt>Producto</dt>");
            facts.OpenElement(20, "dd");
            facts.AddContent(21, s.Serial.Name);
            facts.AddContent(22, " ");
            facts.OpenElement(23, "span");
            facts.AddAttribute(24, "class", "nx-text-muted");
            facts.AddContent(25, s.Serial.Code);
            facts.CloseElement();
            facts.CloseElement();

            facts.AddMarkupContent(27, "<dt>Estado</dt>");
            facts.OpenElement(28, "dd");
            facts.AddContent(29, SerialLabel(s.Serial));
            facts.CloseElement();

            // The warranty row appears only when WarrantyUntil has a value. UnderWarranty chooses
            // the wording: an active warranty ending on 5 March reads "Vigente hasta 05/03/…", and
            // an expired one reads "Venció el …".
            if (s.Serial.WarrantyUntil is { } until)
            {
                facts.AddMarkupContent(30, "<dt>Garantía</dt>");
                facts.OpenElement(31, "dd");
                facts.AddContent(32, s.Serial.UnderWarranty ? $"Vigente hasta {until:dd/MM/yyyy}" : $"Venció el {until:dd/MM/yyyy}");
                facts.CloseElement();
            }

            facts.CloseElement();
        }));
        builder.CloseComponent();

        // Every note reuses sequence numbers 33–38 inside the loop. Blazor accepts repeated
        // sequences here, but without keys it matches alerts by position.
        foreach (var note in s.Notes)
        {
            builder.OpenComponent<MudAlert>(33);
            builder.AddComponentParameter(34, "Severity", Severity.Info);
            builder.AddComponentParameter(35, "Dense", true);
            builder.AddComponentParameter(36, "Class", "mb-2");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(text => text.AddContent(38, note)));
            builder.CloseComponent();
        }

        builder.OpenComponent<FormSection>(39);
        builder.AddComponentParameter(40, "Title", "Historia");
        builder.AddComponentParameter(41, "Icon", HistoryIcon);
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(history =>
        {
            // Passing false leaves out the Cantidad and Saldo columns. The hidden-events notice is
            // appended under the table.
            history.AddContent(43, Events(s.Events, false));
            history.AddContent(45, Hidden(s.HiddenEvents));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the lot's facts (number, product, expiry and current quantity), followed by the
    /// movement table with its quantity and balance columns.
    /// </summary>
    private void RenderLot(RenderTreeBuilder builder, LotHistoryDto l)
    {
        builder.OpenComponent<FormSection>(46);
        builder.AddComponentParameter(47, "Title", "Lote");
        builder.AddComponentParameter(48, "Icon", LotIcon);
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(facts =>
        {
            facts.OpenElement(50, "dl");
            facts.AddAttribute(51, "class", "nx-facts");

            facts.AddMarkupContent(52, "<dt>Lote</dt>");
            facts.OpenElement(53, "dd");
            facts.OpenElement(54, "strong");
            facts.AddContent(55, l.Lot.Number);
            facts.CloseElement();
            facts.CloseElement();

            facts.AddMarkupContent(57, "<dt>Producto</dt>");
            facts.OpenElement(58, "dd");
            facts.AddContent(59, l.Lot.Name);
            facts.AddContent(60, " ");
            facts.OpenElement(61, "span");
            facts.AddAttribute(62, "class", "nx-text-muted");
            facts.AddContent(63, l.Lot.Code);
            facts.CloseElement();
            facts.CloseElement();

            facts.AddMarkupContent(65, "<dt>Vence</dt>");
            facts.OpenElement(66, "dd");
            // A lot without an expiry date shows "Sin fecha" instead of an empty cell.
            facts.AddContent(67, l.Lot.ExpiresOn is { } expires ? expires.ToString("dd/MM/yyyy") : "Sin fecha");
            facts.CloseElement();

            facts.AddMarkupContent(69, "<dt>Existencia</dt>");
            facts.OpenElement(70, "dd");
            facts.AddContent(71, PosState.Qty(l.Lot.Quantity));
            facts.CloseElement();

            facts.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FormSection>(73);
        builder.AddComponentParameter(74, "Title", "Entradas y salidas");
        builder.AddComponentParameter(75, "Icon", HistoryIcon);
        builder.AddAttribute(76, "ChildContent", (RenderFragment)(history =>
        {
            // Passing true adds the signed quantity and running balance columns, which are shown
            // for lots only.
            history.AddContent(77, Events(l.Events, true));
            history.AddContent(79, Hidden(l.HiddenEvents));
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Returns a closure over the list and the flag, which runs when the surrounding FormSection
    /// renders its content. An empty list produces a muted "no movements" line instead of an empty
    /// table.
    /// </summary>
    private RenderFragment Events(IReadOnlyList<TraceEventDto> events, bool withQuantity) => builder =>
    {
        if (events.Count == 0)
        {
            builder.OpenComponent<MudText>(87);
            builder.AddComponentParameter(88, "Class", "pa-4 nx-text-muted");
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(text => text.AddContent(90, "No hay movimientos registrados.")));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<MudSimpleTable>(91);
        builder.AddComponentParameter(92, "Dense", true);
        builder.AddComponentParameter(93, "Elevation", 0);
        builder.AddComponentParameter(94, "Hover", true);
        builder.AddAttribute(95, "ChildContent", (RenderFragment)(table =>
        {
            table.OpenElement(96, "thead");
            table.OpenElement(97, "tr");
            table.AddMarkupContent(98, "<th>Fecha y hora</th>");
            table.AddMarkupContent(99, "<th>Qué pasó</th>");
            table.AddMarkupContent(100, "<th>Documento</th>");
            table.AddMarkupContent(101, "<th>Bodega</th>");
            table.AddMarkupContent(102, "<th>Detalle</th>");
            // The header cells must line up with the body cells. When withQuantity is set, both
            // header and body get the two numeric columns right after Detalle, so Usuario stays
            // last either way.
            if (withQuantity)
            {
                table.AddMarkupContent(103, "<th class=\"num\">Cantidad</th>");
                table.AddMarkupContent(104, "<th class=\"num\">Saldo en bodega</th>");
            }
            table.AddMarkupContent(105, "<th>Usuario</th>");
            table.CloseElement();
            table.CloseElement();

            table.OpenElement(107, "tbody");
            foreach (var ev in events)
            {
                table.OpenElement(108, "tr");

                table.OpenElement(109, "td");
                table.AddAttribute(110, "style", "white-space:nowrap");
                // The UTC timestamp goes through BusinessTime.ToBusinessTime before it is
                // formatted as day/month/year with a 24-hour time.
                table.AddContent(111, BusinessTime.ToBusinessTime(ev.OccurredUtc).ToString("dd/MM/yyyy HH:mm"));
                table.CloseElement();

                table.OpenElement(113, "td");
                table.OpenElement(114, "strong");
                table.AddContent(115, ev.Title);
                table.CloseElement();
                table.CloseElement();

                table.OpenElement(117, "td");
                table.AddContent(118, ev.Document);
                table.CloseElement();

                table.OpenElement(120, "td");
                table.AddContent(121, ev.Warehouse);
                table.CloseElement();

                table.OpenElement(123, "td");
                table.AddContent(124, ev.Detail);
                table.CloseElement();

                if (withQuantity)
                {
                    table.OpenElement(125, "td");
                    // Only a negative quantity gets nx-neg. A null quantity compares as false
                    // under the lifted operator, so null and non-negative values both produce "num
                    // " with a trailing space.
                    table.AddAttribute(126, "class", "num " + (ev.Quantity < 0 ? "nx-neg" : ""));
                    // A positive value gets an explicit plus sign: 3 becomes "+" followed by
                    // PosState.Qty(3). A value of 0 gets no sign, a negative value keeps whatever
                    // sign Qty gives it, and null leaves the cell blank.
                    table.AddContent(127, ev.Quantity is { } qty ? (qty > 0 ? "+" : "") + PosState.Qty(qty) : "");
                    table.CloseElement();

                    table.OpenElement(129, "td");
                    table.AddAttribute(130, "class", "num");
                    // A null balance leaves the cell blank rather than showing zero.
                    table.AddContent(131, ev.Balance is { } balance ? PosState.Qty(balance) : "");
                    table.CloseElement();
                }

                table.OpenElement(132, "td");
                table.AddContent(133, ev.User);
                table.CloseElement();

                table.CloseElement();
            }
            table.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Adds the notice only when count is positive, so zero or negative counts render nothing. The
    /// first fragment picks singular or plural: 1 gives "Hay 1 movimiento más", and 3 gives "Hay 3
    /// movimientos más", followed by the same shared sentence.
    /// </summary>
    private RenderFragment Hidden(int count) => builder =>
    {
        if (count > 0)
        {
            builder.OpenComponent<MudText>(134);
            builder.AddComponentParameter(135, "Typo", Typo.body2);
            builder.AddComponentParameter(136, "Class", "nx-text-muted mt-2");
            builder.AddAttribute(137, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(138, count == 1 ? "Hay 1 movimiento más" : $"Hay {count} movimientos más");
                text.AddContent(139, " en sedes que usted no tiene asignadas. Un administrador puede verlos.");
            }));
            builder.CloseComponent();
        }
    };
}
