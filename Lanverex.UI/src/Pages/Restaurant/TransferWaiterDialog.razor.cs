/*
 * A MudBlazor dialog, built by hand in BuildRenderTree, that hands open orders from one waiter to
 * another. Its mode depends on OrderIds. With a non-empty list, only those orders move, and no
 * giving waiter or table switch is shown. Otherwise the user picks the giving waiter from From and
 * can choose to also move that waiter's tables. SaveAsync first gets supervisor authorization,
 * then calls IWaitersClient.TransferOrdersAsync and either closes with the result or stores the
 * ApiException message. _busy and _error are written by SaveAsync and read by the render tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Traspaso de cuentas entre meseros: elige el mesero que cede y el que
/// recibe, y por defecto también se pasan sus mesas. Pide la contraseña de
/// supervisor.
/// </summary>
public class TransferWaiterDialog : ComponentBase
{
    /// <summary>
    /// Entregar las MESAS asignadas al mesero que cede (además de sus cuentas
    /// abiertas). Por defecto sí.
    /// </summary>
    private bool _tables = true;

    /// <summary>
    /// The cascaded dialog instance is closed with Ok(result) after a successful transfer and
    /// cancelled by the Cancelar button.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>Meseros que se pueden elegir como el que entrega.</summary>
    [Parameter] public IReadOnlyList<WaiterOptionDto> From { get; set; } = Array.Empty<WaiterOptionDto>();

    /// <summary>Mesero que entrega, preseleccionado.</summary>
    [Parameter] public Guid? FromWaiterId { get; set; }

    /// <summary>
    /// Si se pasa con elementos, sólo esas cuentas pasan al mesero que recibe
    /// y no se elige mesero que entrega; vacía o nula = todas las del que cede.
    /// </summary>
    [Parameter] public IReadOnlyList<Guid>? OrderIds { get; set; }

    /// <summary>Meseros que se pueden elegir como el que recibe (sin el que entrega).</summary>
    [Parameter] [EditorRequired] public IReadOnlyList<WaiterOptionDto> To { get; set; } = Array.Empty<WaiterOptionDto>();

    /// <summary>
    /// _from is seeded from FromWaiterId in OnInitialized and then follows the giving-waiter
    /// select; _to starts null, so Traspasar is disabled until a receiving waiter is chosen.
    /// </summary>
    private Guid? _from;
    private Guid? _to;
    /// <summary>
    /// True only while the transfer request is in flight; it is one of the conditions that disables
    /// the Traspasar button.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Holds the message of the last ApiException and is cleared at the start of each attempt that
    /// gets past authorization.
    /// </summary>
    private string? _error;

    [Inject] private IWaitersClient Waiters { get; set; } = default!;
    [Inject] private SupervisorPrompt Supervisor { get; set; } = default!;

    /// <summary>
    /// OnInitialized runs once, so a later change to FromWaiterId does not reset the selection the
    /// user made.
    /// </summary>
    protected override void OnInitialized() => _from = FromWaiterId;

    private async Task SaveAsync()
    {
        // Guard for a call without a receiving waiter; the button is also disabled in that case.
        if (_to is not Guid to) return;

        // Authorization happens before _busy is set; when it is refused the method returns without
        // touching _error, so nothing is shown.
        var auth = await Supervisor.EnsureAsync(
            "tables.transfer", "Traspasar mesas a otro mesero");
        if (!auth.Allowed) return;

        _busy = true;
        _error = null;
        try
        {
            // Arguments in order: giving waiter, order ids, receiving waiter, move-tables flag,
            // authorization id. With OrderIds = [a, b], the giving waiter is null and the flag is
            // false whatever _tables holds. With OrderIds null or empty, the giving waiter is
            // _from and the flag is _tables; OrderIds itself is still passed exactly as received.
            var result = await Waiters.TransferOrdersAsync(new TransferOrdersRequest(
                OrderIds is { Count: > 0 } ? null : _from,
                OrderIds,
                to,
                // Con cuentas elegidas NO se arrastran las mesas del que cede:
                // sólo se mueven esas cuentas.
                (OrderIds is not { Count: > 0 }) && _tables,
                auth.AuthorizationId));
            // Reached only on success; the caller receives the response object as the dialog
            // result data.
            MudDialog.Close(DialogResult.Ok(result));
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught, and the dialog stays open so the user can retry; any
            // other exception escapes the handler.
            _error = ex.Message;
        }
        finally
        {
            // Runs on both success and failure, so the button is re-enabled after an error.
            _busy = false;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals per source position, as Blazor's diffing requires; they
    /// must not be computed or reused at a different position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudGrid>(2);
            content.AddComponentParameter(3, "Spacing", 2);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(grid =>
            {
                // Chosen-orders mode shows a summary text instead of the giving-waiter select.
                if (OrderIds is { Count: > 0 })
                {
                    grid.OpenComponent<MudItem>(5);
                    grid.AddComponentParameter(6, "xs", 12);
                    grid.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudText>(8);
                        item.AddComponentParameter(9, "Typo", Typo.body2);
                        item.AddAttribute(10, "ChildContent", (RenderFragment)(text =>
                        {
                            // The fragments build the sentence with singular or plural agreement.
                            // Count 1 gives "La cuenta elegida pasa al mesero que reciba.", and
                            // Count 3 gives "Las 3 cuentas elegidas pasan al mesero que reciba."
                            text.AddContent(11, OrderIds!.Count == 1 ? "La cuenta elegida" : $"Las {OrderIds.Count} cuentas elegidas");
                            text.AddContent(12, " pasa");
                            text.AddContent(13, OrderIds.Count == 1 ? "" : "n");
                            text.AddContent(14, " al mesero que reciba.");
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }
                else
                {
                    grid.OpenComponent<MudItem>(15);
                    grid.AddComponentParameter(16, "xs", 12);
                    grid.AddComponentParameter(17, "sm", 6);
                    grid.AddAttribute(18, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSelect<Guid?>>(19);
                        item.AddComponentParameter(20, "Variant", Variant.Outlined);
                        item.AddComponentParameter(21, "Margin", Margin.Dense);
                        item.AddComponentParameter(22, "Label", "Mesero que entrega");
                        item.AddComponentParameter(23, "Required", true);
                        item.AddComponentParameter(24, "AutoFocus", true);
                        item.AddComponentParameter(25, "Value", _from);
                        // The callback is bound to this component, so choosing a giver re-renders
                        // the dialog and re-filters the receiving list below.
                        item.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _from = value));
                        item.AddAttribute(27, "ChildContent", (RenderFragment)(options =>
                        {
                            foreach (var w in From)
                            {
                                options.OpenComponent<MudSelectItem<Guid?>>(28);
                                // Items are cast to Guid? to match the select's nullable value
                                // type.
                                options.AddComponentParameter(29, "Value", (Guid?)w.Id);
                                options.AddAttribute(30, "ChildContent", (RenderFragment)(label => label.AddContent(31, w.Name)));
                                options.CloseComponent();
                            }
                        }));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }

                grid.OpenComponent<MudItem>(32);
                grid.AddComponentParameter(33, "xs", 12);
                // Without the giving-waiter select beside it, the receiving select takes the full
                // row on small screens and up.
                grid.AddComponentParameter(34, "sm", OrderIds is { Count: > 0 } ? 12 : 6);
                grid.AddAttribute(35, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<Guid?>>(36);
                    item.AddComponentParameter(37, "Variant", Variant.Outlined);
                    item.AddComponentParameter(38, "Margin", Margin.Dense);
                    item.AddComponentParameter(39, "Label", "Mesero que recibe");
                    item.AddComponentParameter(40, "Required", true);
                    item.AddComponentParameter(41, "Value", _to);
                    item.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, value => _to = value));
                    item.AddAttribute(43, "ChildContent", (RenderFragment)(options =>
                    {
                        // The current giver is left out of the receiving options; for example,
                        // with From and To both listing waiters A and B and _from = A, only B is
                        // offered.
                        foreach (var w in To.Where(w => w.Id != _from))
                        {
                            options.OpenComponent<MudSelectItem<Guid?>>(44);
                            options.AddComponentParameter(45, "Value", (Guid?)w.Id);
                            options.AddAttribute(46, "ChildContent", (RenderFragment)(label => label.AddContent(47, w.Name)));
                            options.CloseComponent();
                        }
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                // The tables switch appears only in all-orders mode, which is the only mode where
                // SaveAsync sends _tables.
                if (OrderIds is not { Count: > 0 })
                {
                    grid.OpenComponent<MudItem>(48);
                    grid.AddComponentParameter(49, "xs", 12);
                    grid.AddAttribute(50, "ChildContent", (RenderFragment)(item =>
                    {
                        item.OpenComponent<MudSwitch<bool>>(51);
                        item.AddComponentParameter(52, "Color", Color.Primary);
                        item.AddComponentParameter(53, "Label", "También sus mesas asignadas");
                        item.AddComponentParameter(54, "Value", _tables);
                        item.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _tables = value));
                        item.CloseComponent();
                    }));
                    grid.CloseComponent();
                }
            }));
            content.CloseComponent();

            content.OpenComponent<ErrorNotice>(57);
            content.AddComponentParameter(58, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(59, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(60);
            actions.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(62, "ChildContent", (RenderFragment)(label => label.AddContent(63, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(65);
            actions.AddComponentParameter(66, "Variant", Variant.Filled);
            actions.AddComponentParameter(67, "Color", Color.Primary);
            actions.AddComponentParameter(68, "Class", "nx-save-key");
            // The button is disabled while busy, without a receiver, or in all-orders mode without
            // a giver. With OrderIds = [a] and _from null, it enables as soon as _to is set.
            actions.AddComponentParameter(69, "Disabled", _busy || _to is null || (_from is null && OrderIds is not { Count: > 0 }));
            // The EventCallback awaits SaveAsync and re-renders afterwards, so _busy and _error
            // changes appear in the UI.
            actions.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(71, "ChildContent", (RenderFragment)(label => label.AddContent(72, "Traspasar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
