/*
 * Blazor dialog that both creates and edits a coupon. On start it copies the selected branch ids
 * and loads the branch list. For an existing coupon it then copies each value into a private
 * field. The form is built by hand in the render tree: every input shows a field and writes it
 * back through a ValueChanged callback. On save, SaveAsync packs the fields into a
 * SaveCouponRequest, sends it and closes the dialog with the saved coupon. The static helpers
 * Item, Tooltip, SelectItem and Outlined each use a run of sequence numbers starting at the one
 * they are given, so callers space their own numbers to leave room.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

/// <summary>
/// Diálogo de promoción/cupón: alta y edición en una sola vista. El
/// administrador define qué descuenta, cómo (porcentaje/valor), a partir de
/// cuánto, hasta cuándo y cuántas veces se puede usar.
/// </summary>
public class CouponDialog : ComponentBase
{
    #pragma warning disable CS8618, CS9264
    /// <summary>
    /// Cascaded dialog instance. Close is used with a result after a save or delete, and Cancel
    /// when the user backs out.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>
    /// Promoción existente a editar; sin ella el diálogo da de alta una nueva.
    /// </summary>
    [Parameter] public CouponDto? Coupon { get; set; }

    /// <summary>
    /// Stores supplies the branch list. Promotions receives the save request.
    /// </summary>
    [Inject] private IStoreClient Stores { get; set; } = null!;
    [Inject] private IPromotionsClient Promotions { get; set; } = null!;

    /// <summary>
    /// For a new coupon, _code and _name stay null until the user types. SaveAsync sends null as an
    /// empty string.
    /// </summary>
    private string _code = null!;
    private string _name = null!;
    private CouponType _kind = CouponType.Percent;
    /// <summary>
    /// Together with the Percent default above, a new coupon starts as a 10 percent discount.
    /// </summary>
    private decimal _value = 10;
    /// <summary>
    /// Zero means no minimum purchase, as the field label says.
    /// </summary>
    private decimal _min;
    /// <summary>
    /// The date pickers need DateTime values. They are converted from DateOnly on load and back to
    /// DateOnly on save.
    /// </summary>
    private DateTime? _from;
    private DateTime? _to;
    /// <summary>
    /// Null means no limit. LimitField lets the user clear the value back to null.
    /// </summary>
    private int? _maxUses;
    private int? _perCustomer;
    private bool _stackable;
    private bool _active = true;
    private IReadOnlyList<BranchDto> _branchList = Array.Empty<BranchDto>();
    /// <summary>
    /// An empty set means every branch accepts the coupon, as the tooltip says. The multi-select
    /// replaces the whole collection on each change.
    /// </summary>
    private IReadOnlyCollection<Guid> _branchIds = new HashSet<Guid>();
    /// <summary>
    /// Shown by ErrorNotice. SaveAsync clears it at the start of every attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while a save request is in flight. The Save button is disabled during that time.
    /// </summary>
    private bool _busy;

    private async Task LoadBranchesAsync()
    {
        // If the branch request throws ApiException, the list is left empty. With fewer than two
        // branches the branch selector is not rendered.
        try
        {
            var all = await Stores.GetBranchesAsync();
            // Keeps active branches plus any inactive branch the coupon already uses, so a saved
            // selection still shows its name. This relies on _branchIds being filled before this
            // method runs.
            _branchList = all.Where(b => b.IsActive || _branchIds.Contains(b.Id)).ToList();
        }
        catch (ApiException) { _branchList = Array.Empty<BranchDto>(); }
    }
    #pragma warning restore CS8618, CS9264

    protected override async Task OnInitializedAsync()
    {
        // Copies the coupon's branch ids into a new HashSet, so edits made in the selector work on
        // this set and not on Coupon.BranchIds.
        _branchIds = Coupon?.BranchIds is { } ids
            ? new HashSet<Guid>(ids) : new HashSet<Guid>();
        // Branches load before the early return, so new coupons also get the selector.
        await LoadBranchesAsync();
        // A new coupon keeps the field defaults declared above.
        if (Coupon is not { } c)
        {
            return;
        }
        _code = c.Code;
        _name = c.Name;
        _kind = c.Kind;
        _value = c.Value;
        _min = c.MinPurchase;
        _maxUses = c.MaxUses;
        _perCustomer = c.MaxUsesPerCustomer;
        _stackable = c.Stackable;
        _active = c.IsActive;
        // A DateOnly becomes midnight of that day for the picker. Saving drops the time again
        // through DateOnly.FromDateTime.
        _from = c.ValidFrom?.ToDateTime(TimeOnly.MinValue);
        _to = c.ValidTo?.ToDateTime(TimeOnly.MinValue);
    }

    private async Task SaveAsync()
    {
        // _busy is set and _error cleared before the await, so the render during the request shows
        // a disabled button and no stale error.
        _busy = true;
        _error = null;
        try
        {
            // Builds the request from the current fields. A null code or name becomes "", picker
            // dates become DateOnly or stay null, and the branch set becomes a list.
            var req = new SaveCouponRequest(
                _code ?? "", _name ?? "", _kind, _value, _min,
                _from is { } f ? DateOnly.FromDateTime(f) : null,
                _to is { } t ? DateOnly.FromDateTime(t) : null,
                _maxUses, _perCustomer, _stackable, _active,
                _branchIds.ToList());
            // Passes the existing coupon's id, or null when the dialog was opened without a
            // coupon.
            var saved = await Promotions.SaveCouponAsync(Coupon?.Id, req);
            // Reached only if the save did not throw. On ApiException the dialog stays open with
            // the message shown, and finally always re-enables the button.
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Renders a MudDialog with the form as DialogContent and the buttons as DialogActions.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<DirtyGuard>(0);
        b.CloseComponent();

        b.OpenComponent<MudGrid>(1);
        b.AddComponentParameter(2, "Spacing", 2);
        b.AddAttribute(3, "ChildContent", (RenderFragment)RenderFields);
        b.CloseComponent();

        // The usage summary appears only when editing a coupon with at least one use. For example,
        // Uses = 3 renders "Usado 3 vez/veces, con" followed by PosState.Money of TotalDiscount
        // and "en descuentos."
        if (Coupon is { Uses: > 0 } c)
        {
            b.OpenComponent<MudText>(4);
            b.AddComponentParameter(5, "Typo", Typo.caption);
            b.AddComponentParameter(6, "Class", "nx-text-muted d-block mt-2");
            b.AddAttribute(7, "ChildContent", (RenderFragment)(t =>
            {
                t.AddContent(0, "Usado ");
                t.AddContent(1, c.Uses);
                t.AddContent(2, " vez/veces, con ");
                t.AddContent(3, PosState.Money(c.TotalDiscount));
                t.AddContent(4, " en descuentos.");
            }));
            b.CloseComponent();
        }

        b.OpenComponent<ErrorNotice>(8);
        b.AddComponentParameter(9, "Message", _error);
        b.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder b)
    {
        // Each Item call steps its sequence by 10 because Item uses seq through seq+3. Paired sm
        // widths (5+7, 6+6) place two fields on one row from the small breakpoint up. A null width
        // keeps the field full width.
        Item(b, 0, 5, f =>
        {
            f.OpenComponent<MudTextField<string>>(0);
            Outlined(f, 1);
            f.AddComponentParameter(3, "Label", "Código");
            f.AddComponentParameter(4, "Required", true);
            f.AddComponentParameter(5, "RequiredError", "Obligatorio");
            f.AddComponentParameter(6, "AutoFocus", true);
            f.AddComponentParameter(7, "MaxLength", 30);
            f.AddComponentParameter(8, "Class", "nx-code nx-upper");
            f.AddComponentParameter(9, "Value", _code);
            f.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _code = v));
            f.CloseComponent();
        });

        Item(b, 10, 7, f =>
        {
            f.OpenComponent<MudTextField<string>>(0);
            Outlined(f, 1);
            f.AddComponentParameter(3, "Label", "Nombre");
            f.AddComponentParameter(4, "Required", true);
            f.AddComponentParameter(5, "RequiredError", "Obligatorio");
            f.AddComponentParameter(6, "MaxLength", 80);
            f.AddComponentParameter(7, "Placeholder", "10 % en la primera compra");
            f.AddComponentParameter(8, "Value", _name);
            f.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _name = v));
            f.CloseComponent();
        });

        Item(b, 20, 6, f =>
        {
            f.OpenComponent<MudSelect<CouponType>>(0);
            Outlined(f, 1);
            f.AddComponentParameter(3, "Label", "Descuento");
            f.AddComponentParameter(4, "Value", _kind);
            f.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<CouponType>(this, v => _kind = v));
            f.AddAttribute(6, "ChildContent", (RenderFragment)(o =>
            {
                SelectItem(o, 0, CouponType.Percent, "Porcentaje");
                SelectItem(o, 10, CouponType.Amount, "Valor fijo");
            }));
            f.CloseComponent();
        });

        Item(b, 30, 6, f =>
        {
            // Read on every render, so switching the kind updates the label and the upper bound.
            // Percent caps the value at 100, while a fixed amount allows up to decimal.MaxValue.
            var percent = _kind == CouponType.Percent;
            f.OpenComponent<MudNumericField<decimal>>(0);
            Outlined(f, 1);
            f.AddComponentParameter(3, "Format", "0.##");
            f.AddComponentParameter(4, "Label", percent ? "Porcentaje" : "Valor");
            f.AddComponentParameter(5, "Required", true);
            f.AddComponentParameter(6, "RequiredError", "Obligatorio");
            f.AddComponentParameter(7, "Min", 0m);
            f.AddComponentParameter(8, "Max", percent ? 100m : decimal.MaxValue);
            f.AddComponentParameter(9, "HideSpinButtons", true);
            f.AddComponentParameter(10, "Value", _value);
            f.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _value = v));
            f.CloseComponent();
        });

        Item(b, 40, null, f =>
        {
            f.OpenComponent<MudNumericField<decimal>>(0);
            Outlined(f, 1);
            f.AddComponentParameter(3, "Format", "0.##");
            f.AddComponentParameter(4, "Label", "Compra mínima (0 = sin mínimo)");
            f.AddComponentParameter(5, "Min", 0m);
            f.AddComponentParameter(6, "HideSpinButtons", true);
            f.AddComponentParameter(7, "Value", _min);
            f.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _min = v));
            f.CloseComponent();
        });

        Item(b, 50, 6, f =>
        {
            f.OpenComponent<MudDatePicker>(0);
            Outlined(f, 1);
            f.AddComponentParameter(3, "Label", "Desde (opcional)");
            f.AddComponentParameter(4, "DateFormat", "dd/MM/yyyy");
            f.AddComponentParameter(5, "Clearable", true);
            f.AddComponentParameter(6, "Date", _from);
            f.AddComponentParameter(7, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _from = v));
            f.CloseComponent();
        });

        Item(b, 60, 6, f =>
        {
            f.OpenComponent<MudDatePicker>(0);
            Outlined(f, 1);
            f.AddComponentParameter(3, "Label", "Hasta (opcional)");
            f.AddComponentParameter(4, "DateFormat", "dd/MM/yyyy");
            f.AddComponentParameter(5, "Clearable", true);
            // The end picker's minimum date follows the chosen start date. With no start date, no
            // minimum is passed.
            f.AddComponentParameter(6, "MinDate", _from);
            f.AddComponentParameter(7, "Date", _to);
            f.AddComponentParameter(8, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => _to = v));
            f.CloseComponent();
        });

        Item(b, 70, null, f =>
        {
            // The usage limits and the stacking switch sit in a collapsible panel with their own
            // grid, rendered by RenderMoreOptions.
            f.OpenComponent<MudExpansionPanels>(0);
            f.AddComponentParameter(1, "Elevation", 0);
            f.AddAttribute(2, "ChildContent", (RenderFragment)(panels =>
            {
                panels.OpenComponent<MudExpansionPanel>(0);
                panels.AddComponentParameter(1, "Text", "Más opciones: límites de uso y acumulación");
                panels.AddAttribute(2, "ChildContent", (RenderFragment)(panel =>
                {
                    panel.OpenComponent<MudGrid>(0);
                    panel.AddComponentParameter(1, "Spacing", 2);
                    panel.AddAttribute(2, "ChildContent", (RenderFragment)RenderMoreOptions);
                    panel.CloseComponent();
                }));
                panels.CloseComponent();
            }));
            f.CloseComponent();
        });

        // With zero or one branch loaded, no selector is shown and _branchIds keeps whatever
        // OnInitializedAsync set.
        if (_branchList.Count > 1)
        {
            Item(b, 80, null, f => Tooltip(f, 0,
                "Solo las cajas de estas sedes lo aceptan. Sin ninguna marcada, lo aceptan todas.",
                RenderBranchSelect));
        }

        Item(b, 90, null, f => Switch(f, "Activo", _active, v => _active = v));
    }

    private void RenderMoreOptions(RenderTreeBuilder b)
    {
        Item(b, 0, 6, f => LimitField(f, "Usos en total", _maxUses, v => _maxUses = v));

        // The tooltip wraps the per-customer limit field. The overall limit on the same row has no
        // tooltip.
        Item(b, 10, 6, f => Tooltip(f, 0,
            "Con límite por cliente, la caja pide asignar el cliente para usar el cupón.",
            t => LimitField(t, "Usos por cliente", _perCustomer, v => _perCustomer = v)));

        Item(b, 20, null, f => Switch(f,
            "Se acumula con las promociones (si no, solo descuenta lo que no tiene promoción)",
            _stackable, v => _stackable = v));
    }

    private void RenderBranchSelect(RenderTreeBuilder b)
    {
        b.OpenComponent<MudSelect<Guid>>(0);
        Outlined(b, 1);
        b.AddComponentParameter(3, "MultiSelection", true);
        b.AddComponentParameter(4, "Label", "Sedes");
        b.AddComponentParameter(5, "Placeholder", "Todas las sedes");
        // Shows each selected id as its branch name, or as "" if the id is not in _branchList.
        b.AddComponentParameter(6, "ToStringFunc",
            new Func<Guid, string>(id => _branchList.FirstOrDefault(br => br.Id == id)?.Name ?? ""));
        // SelectedValues and SelectedValuesChanged form a two-way binding on _branchIds.
        b.AddComponentParameter(7, "SelectedValues", _branchIds);
        b.AddComponentParameter(8, "SelectedValuesChanged",
            EventCallback.Factory.Create<IReadOnlyCollection<Guid>>(this, v => _branchIds = v));
        b.AddAttribute(9, "ChildContent", (RenderFragment)(o =>
        {
            foreach (var branch in _branchList)
            {
                SelectItem(o, 0, branch.Id, branch.Name);
            }
        }));
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        // Delete is offered only when editing. After a deletion, the dialog closes as Ok with the
        // string "eliminado" rather than a CouponDto, so callers must not assume the result type.
        if (Coupon is { } coupon)
        {
            b.OpenComponent<DeleteDialogButton>(0);
            b.AddComponentParameter(1, "Kind", MasterKind.Coupon);
            b.AddComponentParameter(2, "Id", coupon.Id);
            b.AddComponentParameter(3, "Name", "el cupón " + coupon.Code);
            b.AddComponentParameter(4, "OnDeleted",
                EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok("eliminado"))));
            b.CloseComponent();
        }

        b.OpenComponent<MudButton>(5);
        b.AddComponentParameter(6, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        b.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Cancelar")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(8);
        b.AddComponentParameter(9, "Variant", Variant.Filled);
        b.AddComponentParameter(10, "Color", Color.Primary);
        b.AddComponentParameter(11, "Class", "nx-save-key");
        // Re-evaluated on every render, so the button follows _busy while SaveAsync awaits.
        b.AddComponentParameter(12, "Disabled", _busy);
        b.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        b.AddAttribute(14, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Guardar")));
        b.CloseComponent();
    }

    /// <summary>
    /// Numeric field for an optional limit. The minimum is 1, and clearing the field sets the value
    /// back to null, which the placeholder shows as no limit.
    /// </summary>
    private void LimitField(RenderTreeBuilder b, string label, int? value, Action<int?> changed)
    {
        b.OpenComponent<MudNumericField<int?>>(0);
        Outlined(b, 1);
        b.AddComponentParameter(3, "Label", label);
        b.AddComponentParameter(4, "Min", (int?)1);
        b.AddComponentParameter(5, "Clearable", true);
        b.AddComponentParameter(6, "Placeholder", "Sin límite");
        b.AddComponentParameter(7, "Value", value);
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create(this, changed));
        b.CloseComponent();
    }

    /// <summary>
    /// Shared switch renderer. It uses sequences 0 to 4 inside whatever frame the caller opened.
    /// </summary>
    private void Switch(RenderTreeBuilder b, string label, bool value, Action<bool> changed)
    {
        b.OpenComponent<MudSwitch<bool>>(0);
        b.AddComponentParameter(1, "Color", Color.Primary);
        b.AddComponentParameter(2, "Label", label);
        b.AddComponentParameter(3, "Value", value);
        b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create(this, changed));
        b.CloseComponent();
    }

    /// <summary>
    /// Uses seq, seq+1 and seq+2, so the kind options are called with 0 and 10. Branch options can
    /// all use 0 because each one is a separate loop iteration.
    /// </summary>
    private static void SelectItem<T>(RenderTreeBuilder b, int seq, T value, string text)
    {
        b.OpenComponent<MudSelectItem<T>>(seq);
        b.AddComponentParameter(seq + 1, "Value", value);
        b.AddAttribute(seq + 2, "ChildContent", (RenderFragment)(t => t.AddContent(0, text)));
        b.CloseComponent();
    }

    /// <summary>
    /// Grid cell that is always full width (xs 12) on extra-small screens. It adds an sm width only
    /// when one is given, and the child content stays at seq+3 whether or not sm was added.
    /// </summary>
    private static void Item(RenderTreeBuilder b, int seq, int? sm, RenderFragment content)
    {
        b.OpenComponent<MudItem>(seq);
        b.AddComponentParameter(seq + 1, "xs", 12);
        if (sm is { } small)
        {
            b.AddComponentParameter(seq + 2, "sm", small);
        }
        b.AddAttribute(seq + 3, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Uses seq through seq+5 and puts the tooltip on the start side of its content.
    /// </summary>
    private static void Tooltip(RenderTreeBuilder b, int seq, string text, RenderFragment content)
    {
        b.OpenComponent<MudTooltip>(seq);
        b.AddComponentParameter(seq + 1, "Text", text);
        b.AddComponentParameter(seq + 2, "Arrow", true);
        b.AddComponentParameter(seq + 3, "Placement", Placement.Start);
        b.AddComponentParameter(seq + 4, "RootClass", "d-block");
        b.AddAttribute(seq + 5, "ChildContent", content);
        b.CloseComponent();
    }

    /// <summary>
    /// Uses seq and seq+1. That is why callers pass 1 and continue their own parameters at 3.
    /// </summary>
    private static void Outlined(RenderTreeBuilder b, int seq)
    {
        b.AddComponentParameter(seq, "Variant", Variant.Outlined);
        b.AddComponentParameter(seq + 1, "Margin", Margin.Dense);
    }
}
