/*
 * Renders a MudBlazor dialog that creates a cash concept, or edits and deletes one, building its
 * form in BuildRenderTree. OnInitialized copies a passed Concept into private fields, and each
 * input writes its own field back through a ValueChanged callback. SaveAsync packs those fields
 * into a SaveCashConceptRequest and sends it through the injected client. A successful save closes
 * the dialog with the client's result. An ApiException keeps the dialog open and shows its message
 * in the ErrorNotice, and an existing concept also gets a delete button that closes the dialog
 * with true.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

public class CashConceptDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the surrounding dialog host, and used here only to close the dialog with a
    /// result or cancel it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ICashConceptsClient Concepts { get; set; } = null!;
    /// <summary>
    /// Null means a new concept, so the save call gets a null id and no delete button is drawn;
    /// non-null means editing that concept.
    /// </summary>
    [Parameter] public CashConceptDto? Concept { get; set; }

    /// <summary>
    /// Form state that the inputs read and write; _error feeds the ErrorNotice and _busy disables
    /// the save button.
    /// </summary>
    private string? _name, _account, _error;
    /// <summary>
    /// Defaults for a new concept: outgoing flow, order 0, third-party prompt off and active on
    /// (set on _active below).
    /// </summary>
    private CashFlow _flow = CashFlow.Out;
    private int _order;
    private bool _asksThirdParty, _busy, _active = true;

    protected override void OnInitialized()
    {
        // With no Concept the field defaults above stay in place as the blank form.
        if (Concept is null) return;
        _name = Concept.Name;
        _flow = Concept.Flow;
        _account = Concept.Account;
        _order = Concept.SortOrder;
        _asksThirdParty = Concept.AsksThirdParty;
        _active = Concept.IsActive;
    }

    /// <summary>
    /// Sends the form as one request and closes the dialog only after the client call returns, so a
    /// failure leaves the user's edits on screen.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true;
        // Clearing the old message first means a retry that fails again shows only the new error.
        _error = null;
        try
        {
            // Null name or account, as on a new form nobody typed in, become empty strings in the
            // request.
            var request = new SaveCashConceptRequest(
                _name ?? "", _flow, _account ?? "", _asksThirdParty, _active, _order);
            // Concept?.Id is null for a new concept, so the same client method serves both create
            // and update; the awaited result becomes the dialog's Ok data.
            MudDialog.Close(DialogResult.Ok(
                await Concepts.SaveCashConceptAsync(Concept?.Id, request)));
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught and shown; any other exception leaves this method
            // uncaught.
            _error = ex.Message;
        }
        finally
        {
            // Runs after success too, so the button is re-enabled on every path even though the
            // dialog has usually closed.
            _busy = false;
        }
    }

    /// <summary>
    /// Each child content is a RenderFragment lambda given its own builder, and the literal
    /// sequence numbers must stay fixed per call site so the renderer can diff frames between
    /// renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        // Everything placed here forms the dialog body: the DirtyGuard, the input grid and the
        // error notice.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DirtyGuard>(2);
            content.CloseComponent();

            content.OpenComponent<MudGrid>(4);
            content.AddComponentParameter(5, "Spacing", 2);
            content.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
            {
                // Full width on the smallest screens; from sm up the name takes 8 of 12 columns
                // and the type select takes the other 4, so they share one row.
                grid.OpenComponent<MudItem>(7);
                grid.AddComponentParameter(8, "xs", 12);
                grid.AddComponentParameter(9, "sm", 8);
                grid.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudTextField<string>>(11);
                    item.AddComponentParameter(12, "Variant", Variant.Outlined);
                    item.AddComponentParameter(13, "Margin", Margin.Dense);
                    item.AddComponentParameter(14, "Label", "Nombre");
                    item.AddComponentParameter(15, "Required", true);
                    item.AddComponentParameter(16, "RequiredError", "Obligatorio");
                    item.AddComponentParameter(17, "AutoFocus", true);
                    item.AddComponentParameter(18, "MaxLength", 80);
                    item.AddComponentParameter(19, "Class", "nx-upper");
                    // Value reads the field and ValueChanged writes it back, which makes this a
                    // two-way binding without markup; the other inputs follow the same pattern.
                    item.AddComponentParameter(20, "Value", _name);
                    item.AddComponentParameter(21, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => _name = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(23);
                grid.AddComponentParameter(24, "xs", 12);
                grid.AddComponentParameter(25, "sm", 4);
                grid.AddAttribute(26, "ChildContent", (RenderFragment)(item =>
                {
                    // Offers exactly two choices: CashFlow.Out shown as Salida and CashFlow.In
                    // shown as Entrada.
                    item.OpenComponent<MudSelect<CashFlow>>(27);
                    item.AddComponentParameter(28, "Variant", Variant.Outlined);
                    item.AddComponentParameter(29, "Margin", Margin.Dense);
                    item.AddComponentParameter(30, "Label", "Tipo");
                    item.AddComponentParameter(31, "Required", true);
                    item.AddComponentParameter(32, "Value", _flow);
                    item.AddComponentParameter(33, "ValueChanged",
                        EventCallback.Factory.Create<CashFlow>(this, value => _flow = value));
                    item.AddAttribute(34, "ChildContent", (RenderFragment)(select =>
                    {
                        select.OpenComponent<MudSelectItem<CashFlow>>(35);
                        select.AddComponentParameter(36, "Value", CashFlow.Out);
                        select.AddAttribute(37, "ChildContent", (RenderFragment)(text => text.AddContent(38, "Salida")));
                        select.CloseComponent();

                        select.OpenComponent<MudSelectItem<CashFlow>>(40);
                        select.AddComponentParameter(41, "Value", CashFlow.In);
                        select.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, "Entrada")));
                        select.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(45);
                grid.AddComponentParameter(46, "xs", 12);
                grid.AddComponentParameter(47, "sm", 6);
                grid.AddAttribute(48, "ChildContent", (RenderFragment)(item =>
                {
                    // The tooltip wraps the account field, and RootClass d-block lets its wrapper
                    // fill the grid cell.
                    item.OpenComponent<MudTooltip>(49);
                    item.AddComponentParameter(50, "Text", "Subcuenta o auxiliar del plan de cuentas (6 dígitos o más) que va contra la caja.");
                    item.AddComponentParameter(51, "Arrow", true);
                    item.AddComponentParameter(52, "Placement", Placement.Right);
                    item.AddComponentParameter(53, "RootClass", "d-block");
                    item.AddAttribute(54, "ChildContent", (RenderFragment)(tooltip =>
                    {
                        tooltip.OpenComponent<MudTextField<string>>(55);
                        tooltip.AddComponentParameter(56, "Variant", Variant.Outlined);
                        tooltip.AddComponentParameter(57, "Margin", Margin.Dense);
                        tooltip.AddComponentParameter(58, "Label", "Cuenta");
                        tooltip.AddComponentParameter(59, "Required", true);
                        tooltip.AddComponentParameter(60, "RequiredError", "Obligatorio");
                        // MaxLength caps the text at 12 characters; numeric InputMode only asks
                        // for a numeric keyboard and does not block other characters.
                        tooltip.AddComponentParameter(61, "MaxLength", 12);
                        tooltip.AddComponentParameter(62, "InputMode", InputMode.numeric);
                        tooltip.AddComponentParameter(63, "Class", "nx-code");
                        tooltip.AddComponentParameter(64, "Value", _account);
                        tooltip.AddComponentParameter(65, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, value => _account = value));
                        tooltip.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(67);
                grid.AddComponentParameter(68, "xs", 12);
                grid.AddComponentParameter(69, "sm", 6);
                grid.AddAttribute(70, "ChildContent", (RenderFragment)(item =>
                {
                    // Account and order each take 6 columns from sm up, sharing a row.
                    item.OpenComponent<MudNumericField<int>>(71);
                    item.AddComponentParameter(72, "Variant", Variant.Outlined);
                    item.AddComponentParameter(73, "Margin", Margin.Dense);
                    item.AddComponentParameter(74, "Label", "Orden en la lista");
                    // Min 0 keeps the field from going below zero; the value goes into the request
                    // as SortOrder is read on load.
                    item.AddComponentParameter(75, "Min", 0);
                    item.AddComponentParameter(76, "HideSpinButtons", true);
                    item.AddComponentParameter(77, "Value", _order);
                    item.AddComponentParameter(78, "ValueChanged",
                        EventCallback.Factory.Create<int>(this, value => _order = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(80);
                grid.AddComponentParameter(81, "xs", 12);
                grid.AddAttribute(82, "ChildContent", (RenderFragment)(item =>
                {
                    // Maps to AsksThirdParty in the request.
                    item.OpenComponent<MudSwitch<bool>>(83);
                    item.AddComponentParameter(84, "Color", Color.Primary);
                    item.AddComponentParameter(85, "Label", "Pedir a nombre de quién va");
                    item.AddComponentParameter(86, "Value", _asksThirdParty);
                    item.AddComponentParameter(87, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => _asksThirdParty = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(89);
                grid.AddComponentParameter(90, "xs", 12);
                grid.AddAttribute(91, "ChildContent", (RenderFragment)(item =>
                {
                    // Maps to IsActive in the request; it starts on for new concepts.
                    item.OpenComponent<MudSwitch<bool>>(92);
                    item.AddComponentParameter(93, "Color", Color.Primary);
                    item.AddComponentParameter(94, "Label", "Activo (la caja lo ofrece)");
                    item.AddComponentParameter(95, "Value", _active);
                    item.AddComponentParameter(96, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => _active = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            content.CloseComponent();

            // Gets null after a save starts and the ApiException message after one fails.
            content.OpenComponent<ErrorNotice>(98);
            content.AddComponentParameter(99, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(100, "DialogActions", (RenderFragment)(actions =>
        {
            // Deleting only makes sense for a stored concept, so a new one gets no delete button.
            if (Concept is not null)
            {
                actions.OpenComponent<DeleteDialogButton>(101);
                actions.AddComponentParameter(102, "Kind", MasterKind.CashConcept);
                actions.AddComponentParameter(103, "Id", Concept.Id);
                // The delete button receives a name string built from the concept's name after the
                // words "el concepto ".
                actions.AddComponentParameter(104, "Name", "el concepto " + Concept.Name);
                actions.AddComponentParameter(105, "OnDeleted",
                    EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok(true))));
                actions.CloseComponent();
            }

            actions.OpenComponent<MudButton>(106);
            actions.AddComponentParameter(107, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(108, "ChildContent", (RenderFragment)(text => text.AddContent(109, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(111);
            actions.AddComponentParameter(112, "Variant", Variant.Filled);
            actions.AddComponentParameter(113, "Color", Color.Primary);
            actions.AddComponentParameter(114, "Class", "nx-save-key");
            // Disabled while a save is pending, which blocks a second click from sending a
            // duplicate request.
            actions.AddComponentParameter(115, "Disabled", _busy);
            actions.AddComponentParameter(116, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(117, "ChildContent", (RenderFragment)(text => text.AddContent(118, "Guardar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
