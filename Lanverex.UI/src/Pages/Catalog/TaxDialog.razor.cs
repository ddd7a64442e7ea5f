/*
 * Builds the create/edit form for a tax rate as a hand-written render tree inside a MudBlazor
 * dialog. OnInitialized seeds private form fields from the Tax parameter. Each input writes its
 * value back to one of those fields through a ValueChanged callback, and SaveAsync sends the
 * fields to the catalog client. The Tax parameter also decides create versus edit: it supplies the
 * id passed to the save call and controls whether the delete button appears. A save closes the
 * dialog with Ok(true), a delete closes it with Ok("eliminado"), and an ApiException keeps it open
 * with the message shown.
 */
using System.Linq;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lanverex.UI.Pages.Catalog;

// Diálogo "Impuesto / IVA" (Catálogos): alta y edición.

public class TaxDialog : ComponentBase
{
    /// <summary>
    /// The form edits these fields, not the Tax object. Nothing reaches the server until SaveAsync
    /// runs.
    /// </summary>
    private string _code = string.Empty, _name = string.Empty;
    private TaxType _type = TaxType.Iva;
    private decimal _percent;
    private bool _active = true;
    private string? _error;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    [Parameter] public TaxRateDto? Tax { get; set; }

    [Inject] private ICatalogClient Catalog { get; set; } = default!;

    /// <summary>
    /// Runs once, before the first render. With no Tax, the fields keep their defaults: empty code
    /// and name, type Iva, 0 percent, active.
    /// </summary>
    protected override void OnInitialized()
    {
        if (Tax is not null)
        {
            _code = Tax.Code; _name = Tax.Name; _type = Tax.Type;
            _percent = Tax.Percent; _active = Tax.IsActive;
        }
    }

    private async Task SaveAsync()
    {
        // Exempt and Excluded types always save with a zero rate, whatever was typed earlier. For
        // example, Iva at 19 switched to Exempt is sent as 0. The rate field is also disabled for
        // these two types.
        if (_type is TaxType.Exempt or TaxType.Excluded) _percent = 0;
        // Only ApiException is caught. Its message goes into _error, and the dialog stays open so
        // the user can correct the input. Any other exception propagates to the caller.
        try
        {
            // Tax?.Id is null when the dialog was opened without a Tax, so the same call covers
            // both creating and editing.
            await Catalog.SaveTaxAsync(Tax?.Id, new SaveTaxRateRequest(
                _code, _name, _type, _percent, _active));
            // Ok(true) lets the opener tell a save apart from a delete, which returns the string
            // "eliminado".
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
    }

    /// <summary>
    /// Each input is bound by pairing a Value parameter with a ValueChanged callback on this
    /// component. Because the callback's receiver is this component, the form re-renders after each
    /// change.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DirtyGuard>(2);
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(3);
            content.AddComponentParameter(4, "Variant", Variant.Outlined);
            content.AddComponentParameter(5, "Margin", Margin.Dense);
            content.AddComponentParameter(6, "Label", "Nombre");
            content.AddComponentParameter(7, "MaxLength", 80);
            content.AddComponentParameter(8, "Required", true);
            content.AddComponentParameter(9, "RequiredError", "Obligatorio");
            content.AddComponentParameter(10, "AutoFocus", true);
            content.AddComponentParameter(11, "Placeholder", "IVA 19 %");
            content.AddComponentParameter(12, "Value", _name);
            content.AddComponentParameter(13, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _name = value));
            content.CloseComponent();

            content.OpenComponent<MudTextField<string>>(14);
            content.AddComponentParameter(15, "Variant", Variant.Outlined);
            content.AddComponentParameter(16, "Margin", Margin.Dense);
            content.AddComponentParameter(17, "Label", "Código (sin espacios)");
            content.AddComponentParameter(18, "Placeholder", "IVA19");
            content.AddComponentParameter(19, "MaxLength", 20);
            content.AddComponentParameter(20, "Required", true);
            content.AddComponentParameter(21, "RequiredError", "Obligatorio");
            content.AddComponentParameter(22, "Class", "nx-code nx-upper");
            content.AddComponentParameter(23, "Value", _code);
            content.AddComponentParameter(24, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _code = value));
            content.CloseComponent();

            content.OpenComponent<MudSelect<TaxType>>(25);
            content.AddComponentParameter(26, "Variant", Variant.Outlined);
            content.AddComponentParameter(27, "Margin", Margin.Dense);
            content.AddComponentParameter(28, "Label", "Tipo");
            content.AddComponentParameter(29, "Value", _type);
            content.AddComponentParameter(30, "ValueChanged",
                EventCallback.Factory.Create<TaxType>(this, value => _type = value));
            content.AddAttribute(31, "ChildContent", (RenderFragment)(items =>
            {
                // Every TaxType value becomes an option, in enum declaration order. Sequence
                // numbers 32 to 35 repeat on each pass, one set per item.
                foreach (var t in Enum.GetValues<TaxType>())
                {
                    items.OpenComponent<MudSelectItem<TaxType>>(32);
                    items.AddComponentParameter(33, "Value", t);
                    items.AddAttribute(34, "ChildContent",
                        (RenderFragment)(label => label.AddContent(35, Taxes.TypeLabel(t))));
                    items.CloseComponent();
                }
            }));
            content.CloseComponent();

            // Min 0 and Max 99 bound the rate. Format "0.##" shows up to two decimals and drops
            // trailing zeros, so 19.50 displays as 19.5 and 19 displays as 19.
            content.OpenComponent<MudNumericField<decimal>>(36);
            content.AddComponentParameter(37, "Variant", Variant.Outlined);
            content.AddComponentParameter(38, "Margin", Margin.Dense);
            content.AddComponentParameter(39, "Label", "Tarifa (%)");
            content.AddComponentParameter(40, "Min", 0m);
            content.AddComponentParameter(41, "Max", 99m);
            content.AddComponentParameter(68, "Format", "0.##");
            // This is recomputed on every render, so the field locks as soon as Exempt or Excluded
            // is chosen in the select.
            content.AddComponentParameter(42, "Disabled", _type is TaxType.Exempt or TaxType.Excluded);
            content.AddComponentParameter(43, "Value", _percent);
            content.AddComponentParameter(44, "ValueChanged",
                EventCallback.Factory.Create<decimal>(this, value => _percent = value));
            content.CloseComponent();

            content.OpenComponent<MudSwitch<bool>>(45);
            content.AddComponentParameter(46, "Color", Color.Primary);
            content.AddComponentParameter(47, "Label", "Activo");
            content.AddComponentParameter(48, "Value", _active);
            content.AddComponentParameter(49, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => _active = value));
            content.CloseComponent();

            // Receives the last ApiException message, or null before any failed save.
            content.OpenComponent<ErrorNotice>(50);
            content.AddComponentParameter(51, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(52, "DialogActions", (RenderFragment)(actions =>
        {
            // Deleting only makes sense for an existing rate, so the button appears only in edit
            // mode. It passes the rate's id and a Spanish label built from its name.
            if (Tax is not null)
            {
                actions.OpenComponent<DeleteDialogButton>(53);
                actions.AddComponentParameter(54, "Kind", MasterKind.TaxRate);
                actions.AddComponentParameter(55, "Id", Tax.Id);
                actions.AddComponentParameter(56, "Name", "el impuesto " + Tax.Name);
                // After a delete, the dialog closes with a distinct result instead of Ok(true).
                actions.AddComponentParameter(57, "OnDeleted",
                    EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok("eliminado"))));
                actions.CloseComponent();
            }

            // Cancel discards the edited fields. The Tax object was never changed.
            actions.OpenComponent<MudButton>(58);
            actions.AddComponentParameter(59, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddAttribute(60, "ChildContent",
                (RenderFragment)(text => text.AddContent(61, "Cancelar")));
            actions.CloseComponent();

            actions.OpenComponent<MudButton>(62);
            actions.AddComponentParameter(63, "Variant", Variant.Filled);
            actions.AddComponentParameter(64, "Color", Color.Primary);
            // SaveAsync is bound as the click handler, so the button triggers validation-free
            // saving directly. The Required flags on the text fields do not block this call.
            actions.AddComponentParameter(65, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            actions.AddAttribute(66, "ChildContent",
                (RenderFragment)(text => text.AddContent(67, "Guardar")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
