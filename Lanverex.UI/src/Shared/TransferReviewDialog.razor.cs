/*
 * Shows one stock transfer in a MudBlazor dialog and lets the user act on it according to its
 * status and the session's permissions. On initialization the transfer is loaded by id. For an
 * in-transit transfer that the user may receive, the branch's seller catalogue is also loaded. An
 * in-transit transfer can be accepted, or rejected with a written reason. A rejected transfer can
 * be closed after a confirmation, or reopened for correction on the new-transfer page. Every
 * server call goes through RunAsync, which shares the busy and error state with both render
 * methods; a successful call closes the dialog with the updated TransferDto, which ShowAsync hands
 * back to its caller.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;

namespace Lanverex.UI.Shared;

/// <summary>
/// The destination side of a stock transfer: the branch that receives can look at what was sent, accept it or reject
/// it with a reason. A rejected transfer opens here too, so the origin can close it or correct and resend it.
/// </summary>
public class TransferReviewDialog : ComponentBase
{
    /// <summary>
    /// Raw SVG path markup, passed unchanged as the Icon or StartIcon parameter of MudBlazor icons
    /// and buttons.
    /// </summary>
    private const string ArrowIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M5 13h11.17l-4.88 4.88c-.39.39-.39 1.03 0 1.42.39.39 1.02.39 1.41 0l6.59-6.59c.39-.39.39-1.02 0-1.41l-6.58-6.6c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41L16.17 11H5c-.55 0-1 .45-1 1s.45 1 1 1z\"/>";
    private const string WarningIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M2.73 21h18.53c.77 0 1.25-.83.87-1.5l-9.27-16c-.39-.67-1.35-.67-1.73 0l-9.27 16c-.38.67.1 1.5.87 1.5zM13 18h-2v-2h2v2zm-1-4c-.55 0-1-.45-1-1v-2c0-.55.45-1 1-1s1 .45 1 1v2c0 .55-.45 1-1 1z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M9 16.17L5.53 12.7c-.39-.39-1.02-.39-1.41 0-.39.39-.39 1.02 0 1.41l4.18 4.18c.39.39 1.02.39 1.41 0L20.29 7.71c.39-.39.39-1.02 0-1.41-.39-.39-1.02-.39-1.41 0L9 16.17z\"/>";
    private const string EditIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M3 17.46v3.04c0 .28.22.5.5.5h3.04c.13 0 .26-.05.35-.15L17.81 9.94l-3.75-3.75L3.15 17.1c-.1.1-.15.22-.15.36zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";
    /// <summary>
    /// Day/month/year with a 12-hour clock and an AM/PM designator; applied only after
    /// BusinessTime.ToBusinessTime has converted a UTC value.
    /// </summary>
    private const string DateFormat = "dd/MM/yyyy h:mm tt";

    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IInventoryAdvancedClient Inventory { get; set; } = null!;

    /// <summary>
    /// Supplied only when the component is rendered inside a MudBlazor dialog, so opening it
    /// through ShowAsync is what makes SetTitleAsync, Close and Cancel usable.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter, EditorRequired] public Guid TransferId { get; set; }

    /// <summary>
    /// Null until GetTransferAsync returns, and stays null if that call throws; RenderContent shows
    /// a progress bar only while this is null and _error is also null.
    /// </summary>
    private TransferDto? _t;
    /// <summary>
    /// Switches the content between the reason field and the seller picker, and the actions between
    /// the reject pair and the accept pair; _reason and _seller keep their values across the
    /// switch.
    /// </summary>
    private bool _rejecting;
    private string? _reason;
    /// <summary>
    /// Shown through ErrorNotice below the content. It is set by a failed load, a failed action or
    /// an empty reason, and cleared at the start of each RunAsync.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Disables the action buttons while a call is running; the fallback Cerrar button ignores it.
    /// </summary>
    private bool _busy;

    // Who receives the merchandise at the destination. The catalogue is only asked for on a pending transfer
    // and only by someone who can receive.
    private PosSellersDto? _sellers;
    /// <summary>
    /// Null means no seller chosen; it is sent as-is in ReceiveTransferRequest, so a null reaches
    /// the server when the picker is optional or hidden.
    /// </summary>
    private Guid? _seller;

    /// <summary>
    /// Either permission is enough to see the accept and reject actions and to load the seller
    /// catalogue.
    /// </summary>
    private bool CanReceive => Session.Has("inventory.receive") || Session.Has("inventory.transfers");

    /// <summary>True when the branch requires a receiving seller and none was chosen.</summary>
    private bool SellerMissing => _sellers is { Mode: SellerModeKind.Required } && _seller is null;

    /// <summary>Opens the review for a transfer; the dialog loads it by id so every caller gets the same screen.</summary>
    public static async Task<TransferDto?> ShowAsync(IDialogService dialogs, Guid id)
    {
        // The generic title is replaced by "Traslado" plus the transfer number once
        // OnInitializedAsync has loaded it.
        var dialog = await dialogs.ShowAsync<TransferReviewDialog>(
            "Traslado",
            new DialogParameters<TransferReviewDialog> { { x => x.TransferId, id } },
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });
        var result = await dialog.Result;
        // Only a non-cancelled result whose Data is a TransferDto yields a value. Correct and the
        // Cerrar button cancel the dialog, so both give the caller null.
        return result is { Canceled: false, Data: TransferDto t } ? t : null;
    }

    protected override async Task OnInitializedAsync()
    {
        // Only ApiException is caught; a failed load leaves _t null, so the dialog shows just the
        // error and the single Cerrar action.
        try
        {
            _t = await Inventory.GetTransferAsync(TransferId);
            await MudDialog.SetTitleAsync("Traslado " + _t.Number);
            // The catalogue is requested only in the one state where the picker can appear, which
            // saves a call when viewing received, cancelled or rejected transfers.
            if (_t.Status == TransferState.InTransit && CanReceive)
            {
                // A failed catalogue read only hides the picker; the transfer can still be received.
                try { _sellers = await Inventory.GetTransferSellersAsync(_t.ToWarehouseId); }
                catch (ApiException) { _sellers = null; }
            }
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// The accept button exists only while _t is in transit, so _t is set here. On an ApiException
    /// the dialog stays open with the message and the user can retry.
    /// </summary>
    private Task AcceptAsync() => RunAsync(async () =>
    {
        var done = await Inventory.ReceiveTransferAsync(_t!.Id, new ReceiveTransferRequest(_seller));
        Snackbar.Add(done.Number + " recibido en " + done.To + ".", Severity.Success);
        MudDialog.Close(DialogResult.Ok(done));
    });

    private Task RejectAsync()
    {
        // Validation runs before RunAsync, so an empty or whitespace-only reason neither sets
        // _busy nor calls the server; only this message replaces any earlier error.
        if (string.IsNullOrWhiteSpace(_reason))
        {
            _error = "Escriba por qué rechaza el traslado.";
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            // The reason is trimmed before sending, so "  Llegaron 8 " goes out as "Llegaron 8".
            var done = await Inventory.RejectTransferAsync(_t!.Id, new RejectTransferRequest(_reason.Trim()));
            Snackbar.Add(done.Number + " rechazado. Se le avisó a " + done.SentBy + " para que lo corrija.", Severity.Info);
            MudDialog.Close(DialogResult.Ok(done));
        });
    }

    private async Task CloseRejectedAsync()
    {
        // The confirmation uses the danger tone because closing cannot be undone. "Volver" is the
        // cancel label.
        var ok = await ConfirmDialogs.ConfirmAsync(Dialogs,
            "Cerrar traslado " + _t!.Number,
            "La mercancía vuelve a " + _t!.From + ". No se puede deshacer.",
            "Cerrar traslado", null, "Volver", tone: ConfirmTone.Danger);
        // Only a result equal to true proceeds; any other answer leaves the transfer and the
        // dialog untouched.
        if (ok == true) await CloseRejectedNowAsync();
    }

    /// <summary>Closes a rejected transfer once confirmed; the merchandise goes back to the origin.</summary>
    private Task CloseRejectedNowAsync() => RunAsync(async () =>
    {
        // A rejected transfer is closed through the cancel endpoint; the returned DTO's From names
        // the branch shown as receiving the goods back.
        var done = await Inventory.CancelTransferAsync(_t!.Id);
        Snackbar.Add(done.Number + " cerrado: la mercancía volvió a " + done.From + ".", Severity.Info);
        MudDialog.Close(DialogResult.Ok(done));
    });

    /// <summary>Opens a copy of the rejected movement to fix and send again.</summary>
    private void Correct()
    {
        // Cancelling before navigating means the ShowAsync caller gets null rather than a DTO. The
        // relative path is resolved against the app's base address, and corregir carries this
        // transfer's id.
        MudDialog.Cancel();
        Nav.NavigateTo($"inventario/traslados/nuevo?corregir={_t!.Id}");
    }

    /// <summary>
    /// Wraps each server action so the buttons are disabled while it runs. As an EventCallback
    /// handler it gets a render after its synchronous start, with _busy true, and another once the
    /// task ends.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        _busy = true;
        _error = null;
        // Only ApiException is turned into a message; any other exception still passes through,
        // with _busy reset by finally.
        try { await action(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Content and actions are separate fragments with non-overlapping sequence ranges, so each
    /// sequence number stays tied to one fixed position in the source as Blazor's diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(121, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders one of three states: loading (no transfer, no error), error only (no transfer, with
    /// error), or the full transfer view. ErrorNotice follows in every state.
    /// </summary>
    private void RenderContent(RenderTreeBuilder b)
    {
        // The local copy is what the nested ChildContent lambdas capture, so they render with the
        // transfer as it was when this fragment ran.
        var t = _t;
        if (t is null)
        {
            if (_error is null)
            {
                b.OpenComponent<MudProgressLinear>(2);
                b.AddComponentParameter(3, "Indeterminate", true);
                b.AddComponentParameter(4, "Color", Color.Primary);
                b.CloseComponent();
            }
        }
        else
        {
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "nx-transfer-head");
            b.OpenElement(7, "div");
            b.AddMarkupContent(8, "<span>Desde</span>");
            b.OpenElement(9, "strong");
            b.AddContent(10, t.From);
            b.CloseElement();
            b.CloseElement();
            b.OpenComponent<MudIcon>(12);
            b.AddComponentParameter(13, "Icon", ArrowIcon);
            b.CloseComponent();
            b.OpenElement(15, "div");
            b.AddMarkupContent(16, "<span>Hacia</span>");
            b.OpenElement(17, "strong");
            b.AddContent(18, t.To);
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenComponent<MudText>(20);
            b.AddComponentParameter(21, "Typo", Typo.body2);
            b.AddComponentParameter(22, "Class", "nx-text-muted mt-2");
            b.AddAttribute(23, "ChildContent", (RenderFragment)(c =>
            {
                c.AddMarkupContent(24, "Enviado el ");
                c.AddContent(25, BusinessTime.ToBusinessTime(t.SentUtc).ToString(DateFormat));
                c.AddContent(26, " por ");
                c.AddContent(27, t.SentBy);
                // Resends of 0 adds nothing, 1 adds " · corregido una vez", and 3 adds " ·
                // corregido 3 veces".
                c.AddContent(28, t.Resends > 0 ? " · corregido " + (t.Resends == 1 ? "una vez" : $"{t.Resends} veces") : "");
            }));
            b.CloseComponent();

            // Concept, dispatching seller and return reason are each optional and render a line
            // only when non-null.
            if (t.Notes is { } notes)
            {
                b.OpenComponent<MudText>(29);
                b.AddComponentParameter(30, "Typo", Typo.body2);
                b.AddComponentParameter(31, "Class", "mt-1");
                b.AddAttribute(32, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(33, "Concepto: ");
                    c.OpenElement(34, "strong");
                    c.AddContent(35, notes);
                    c.CloseElement();
                }));
                b.CloseComponent();
            }

            if (t.SentSeller is { } sender)
            {
                b.OpenComponent<MudText>(36);
                b.AddComponentParameter(37, "Typo", Typo.body2);
                b.AddComponentParameter(38, "Class", "mt-1");
                b.AddAttribute(39, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(40, "Despacha: ");
                    c.AddContent(41, sender);
                }));
                b.CloseComponent();
            }

            if (t.ReturnReason is { } why)
            {
                b.OpenComponent<MudText>(42);
                b.AddComponentParameter(43, "Typo", Typo.body2);
                b.AddComponentParameter(44, "Class", "mt-1");
                b.AddAttribute(45, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddMarkupContent(46, "Motivo de la devolución: ");
                    c.AddContent(47, why);
                }));
                b.CloseComponent();
            }

            // The banner shows while the transfer is rejected, and also when it is back in transit
            // with an earlier RejectReason, which is a resent correction; the heading then reads
            // "Rechazado antes".
            if (t.Status == TransferState.Rejected || (t.RejectReason != null && t.Status == TransferState.InTransit))
            {
                b.OpenElement(48, "div");
                b.AddAttribute(49, "class", "nx-transfer-reject mt-3");
                b.OpenComponent<MudIcon>(50);
                b.AddComponentParameter(51, "Icon", WarningIcon);
                b.AddComponentParameter(52, "Size", Size.Small);
                b.CloseComponent();
                b.OpenElement(54, "div");
                b.OpenElement(55, "strong");
                b.AddContent(56, t.Status == TransferState.Rejected ? "Rechazado" : "Rechazado antes");
                b.AddContent(57, " por ");
                b.AddContent(58, t.RejectedBy);
                b.AddMarkupContent(59, " · ");
                // A missing RejectedUtc renders nothing after the separator instead of a formatted
                // date.
                b.AddContent(60, t.RejectedUtc is { } rejected ? BusinessTime.ToBusinessTime(rejected).ToString(DateFormat) : null);
                b.CloseElement();
                b.OpenElement(62, "div");
                b.AddContent(63, t.RejectReason);
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            b.OpenComponent<MudSimpleTable>(64);
            b.AddComponentParameter(65, "Dense", true);
            b.AddComponentParameter(66, "Elevation", 0);
            b.AddComponentParameter(67, "Class", "mt-3");
            b.AddAttribute(68, "ChildContent", (RenderFragment)(c =>
            {
                c.AddMarkupContent(69, "<thead><tr><th>Producto</th><th style=\"text-align:right\">Cantidad</th><th>Lote o series</th></tr></thead>");
                c.OpenElement(70, "tbody");
                // Each row reuses the same sequence numbers; with no @key, rows are matched by
                // position when the list re-renders.
                foreach (var line in t.Lines)
                {
                    c.OpenElement(71, "tr");
                    c.OpenElement(72, "td");
                    c.AddContent(73, line.Name);
                    c.AddContent(74, " ");
                    c.OpenElement(75, "span");
                    c.AddAttribute(76, "class", "nx-text-muted");
                    c.AddContent(77, line.Code);
                    c.CloseElement();
                    c.CloseElement();
                    c.OpenElement(78, "td");
                    c.AddAttribute(79, "style", "text-align:right");
                    c.AddContent(80, PosState.Qty(line.Quantity));
                    c.CloseElement();
                    c.OpenElement(81, "td");
                    // Serials take precedence over the lot; a dash marks a line with neither.
                    c.AddContent(82, line.Serials ?? line.Lot ?? "—");
                    c.CloseElement();
                    c.CloseElement();
                }
                c.CloseElement();
            }));
            b.CloseComponent();

            // The reason field takes precedence over the picker, so while rejecting the picker is
            // hidden but the chosen seller is kept.
            if (_rejecting)
            {
                b.OpenComponent<MudTextField<string>>(83);
                b.AddComponentParameter(84, "Label", "¿Por qué lo rechaza? *");
                b.AddComponentParameter(85, "Placeholder", "Llegaron 8 y no 10, venía otro producto…");
                b.AddComponentParameter(86, "Variant", Variant.Outlined);
                b.AddComponentParameter(87, "Margin", Margin.Dense);
                b.AddComponentParameter(88, "Lines", 2);
                b.AddComponentParameter(89, "MaxLength", 500);
                b.AddComponentParameter(90, "AutoFocus", true);
                b.AddComponentParameter(91, "Class", "mt-3");
                b.AddComponentParameter(92, "Value", _reason);
                b.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _reason = value));
                b.CloseComponent();
            }
            else if (t.Status == TransferState.InTransit && CanReceive && _sellers is { } s
                     && (s.Mode == SellerModeKind.Required || s.Sellers.Count > 0))
            {
                var required = s.Mode == SellerModeKind.Required;
                b.OpenComponent<MudSelect<Guid?>>(94);
                // Clearing is offered only when a seller is optional, since clearing a required
                // one would just disable Accept again.
                b.AddComponentParameter(95, "Clearable", !required);
                b.AddComponentParameter(96, "Variant", Variant.Outlined);
                b.AddComponentParameter(97, "Margin", Margin.Dense);
                b.AddComponentParameter(98, "Class", "mt-3");
                b.AddComponentParameter(99, "Label", required ? "Vendedor que recibe *" : "Vendedor que recibe");
                b.AddComponentParameter(100, "Style", "max-width:360px");
                b.AddComponentParameter(101, "Value", _seller);
                // Updating _seller re-renders the dialog, which re-evaluates SellerMissing and
                // therefore the Accept button's Disabled state.
                b.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, (Guid? value) => _seller = value));
                b.AddAttribute(103, "ChildContent", (RenderFragment)(c =>
                {
                    foreach (var option in s.Sellers)
                    {
                        c.OpenComponent<MudSelectItem<Guid?>>(104);
                        c.AddComponentParameter(105, "Value", (Guid?)option.Id);
                        c.AddAttribute(106, "ChildContent", (RenderFragment)(d =>
                        {
                            d.AddContent(107, option.Code);
                            d.AddMarkupContent(108, " · ");
                            d.AddContent(109, option.Name);
                        }));
                        c.CloseComponent();
                    }
                }));
                b.CloseComponent();
            }
            else if (t.Status == TransferState.Received || t.Status == TransferState.Cancelled)
            {
                b.OpenComponent<MudText>(110);
                b.AddComponentParameter(111, "Typo", Typo.body2);
                b.AddComponentParameter(112, "Class", "mt-3");
                b.AddAttribute(113, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenElement(114, "strong");
                    c.AddContent(115, t.Status == TransferState.Received ? "Recibido por " + t.ReceivedBy : "Anulado");
                    c.CloseElement();
                    c.AddMarkupContent(116, " · ");
                    c.AddContent(117, t.ReceivedUtc is { } received ? BusinessTime.ToBusinessTime(received).ToString(DateFormat) : null);
                    c.AddContent(118, t.ReceivedSeller is { } receiver ? " · recibe " + receiver : "");
                }));
                b.CloseComponent();
            }
        }

        // Rendered unconditionally with a possibly null message.
        b.OpenComponent<ErrorNotice>(119);
        b.AddComponentParameter(120, "Message", _error);
        b.CloseComponent();
    }

    /// <summary>
    /// Exactly one button set is rendered, chosen by early returns in this order: in-transit with
    /// receive rights, then rejected with transfer rights, then a plain close.
    /// </summary>
    private void RenderActions(RenderTreeBuilder b)
    {
        // Null-conditional access makes a missing transfer fall through to the Cerrar button.
        if (_t?.Status == TransferState.InTransit && CanReceive)
        {
            if (_rejecting)
            {
                b.OpenComponent<MudButton>(122);
                // Going back only hides the reason field; the typed reason is kept for the next
                // attempt.
                b.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rejecting = false));
                b.AddComponentParameter(124, "Disabled", _busy);
                b.AddAttribute(125, "ChildContent", (RenderFragment)(c => c.AddContent(126, "Volver")));
                b.CloseComponent();
                b.OpenComponent<MudButton>(128);
                b.AddComponentParameter(129, "Variant", Variant.Filled);
                b.AddComponentParameter(130, "Color", Color.Error);
                b.AddComponentParameter(131, "Disabled", _busy);
                b.AddComponentParameter(132, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RejectAsync));
                b.AddAttribute(133, "ChildContent", (RenderFragment)(c => c.AddContent(134, "Rechazar traslado")));
                b.CloseComponent();
                return;
            }

            b.OpenComponent<MudButton>(135);
            b.AddComponentParameter(136, "Color", Color.Error);
            b.AddComponentParameter(137, "Variant", Variant.Outlined);
            b.AddComponentParameter(138, "Disabled", _busy);
            b.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _rejecting = true));
            b.AddAttribute(140, "ChildContent", (RenderFragment)(c => c.AddContent(141, "Rechazar")));
            b.CloseComponent();
            b.OpenComponent<MudButton>(143);
            b.AddComponentParameter(144, "Variant", Variant.Filled);
            b.AddComponentParameter(145, "Color", Color.Success);
            b.AddComponentParameter(146, "StartIcon", CheckIcon);
            // Accept is disabled while a call runs or while a required seller is unchosen.
            b.AddComponentParameter(147, "Disabled", _busy || SellerMissing);
            b.AddComponentParameter(148, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptAsync));
            b.AddAttribute(149, "ChildContent", (RenderFragment)(c => c.AddContent(150, "Aceptar y recibir")));
            b.CloseComponent();
            return;
        }

        // Closing or correcting a rejection needs the inventory.transfers permission specifically;
        // inventory.receive alone is not enough.
        if (_t?.Status == TransferState.Rejected && Session.Has("inventory.transfers"))
        {
            b.OpenComponent<MudButton>(151);
            b.AddComponentParameter(152, "Color", Color.Error);
            b.AddComponentParameter(153, "Variant", Variant.Outlined);
            b.AddComponentParameter(154, "Disabled", _busy);
            b.AddComponentParameter(155, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseRejectedAsync));
            b.AddAttribute(156, "ChildContent", (RenderFragment)(c => c.AddContent(157, "Aceptar el rechazo y cerrar")));
            b.CloseComponent();
            b.OpenComponent<MudButton>(159);
            b.AddComponentParameter(160, "Variant", Variant.Filled);
            b.AddComponentParameter(161, "Color", Color.Primary);
            b.AddComponentParameter(162, "StartIcon", EditIcon);
            b.AddComponentParameter(163, "Disabled", _busy);
            b.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Correct));
            b.AddAttribute(165, "ChildContent", (RenderFragment)(c => c.AddContent(166, "Corregir y reenviar")));
            b.CloseComponent();
            return;
        }

        b.OpenComponent<MudButton>(167);
        // Cancel, not Close, so ShowAsync returns null; unlike the other buttons it stays enabled
        // while a call is in progress.
        b.AddComponentParameter(168, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(169, "ChildContent", (RenderFragment)(c => c.AddContent(170, "Cerrar")));
        b.CloseComponent();
    }
}
