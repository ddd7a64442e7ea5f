/*
 * A single dialog creates or edits a branch, a warehouse or a cash register, chosen by Kind.
 * OnInitialized copies the matching DTO into private form fields, or seeds defaults when nothing
 * is being edited. The hand-built render tree binds each input to those fields. SaveAsync packs
 * the fields into the request for the current kind and sends it through the injected store client.
 * A success closes the dialog with Ok(true), and an ApiException leaves it open with the message
 * shown. When an existing record is open, the footer also offers a delete button that closes the
 * dialog with Ok("eliminado").
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

// ========================================================================
// LANVEREX · Diálogos de sucursal, bodega y caja. El primero pide lo mínimo del
// establecimiento (código, nombre, dirección, teléfono y la lista de
// precios que le aplica).
public class StoreDialogs : ComponentBase
{
    /// <summary>
    /// Kind selects the rendered fields and the save call. Register is reached through the default
    /// branches of RenderFields and SaveAsync, so any value other than Branch or Warehouse behaves
    /// as a register.
    /// </summary>
    public enum StoreKind { Branch, Warehouse, Register }

    /// <summary>
    /// MudDialog is cascaded from the hosting MudBlazor dialog. Close and Cancel on it end the
    /// dialog and hand the result back to whoever opened it.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public StoreKind Kind { get; set; }
    /// <summary>
    /// When the DTO matching Kind is non-null, the dialog edits that record; when it is null, the
    /// dialog creates one. Its Id, or null on create, is passed to the save call.
    /// </summary>
    [Parameter] public BranchDto? Branch { get; set; }
    [Parameter] public WarehouseDto? Warehouse { get; set; }
    [Parameter] public RegisterAdminDto? Register { get; set; }
    /// <summary>
    /// Branches supplies the initial branch choice and the branch select options. With an empty
    /// list, _branch stays Guid.Empty.
    /// </summary>
    [Parameter] public IReadOnlyList<BranchDto> Branches { get; set; } = Array.Empty<BranchDto>();
    [Parameter] public IReadOnlyList<PriceListDto> Lists { get; set; } = Array.Empty<PriceListDto>();
    /// <summary>
    /// RegisterCount only seeds the code and name of a new register: with 3 registers these become
    /// "CAJA-4" and "CAJA 4".
    /// </summary>
    [Parameter] public int RegisterCount { get; set; }

    /// <summary>
    /// These fields hold the form state between renders. Every input writes into one of them, and
    /// SaveAsync reads them all.
    /// </summary>
    private string _code = string.Empty, _name = string.Empty, _address = string.Empty, _phone = string.Empty;
    private Guid? _priceList;
    private Guid _branch;
    /// <summary>
    /// _active starts true, so new records are active unless switched off. _busy disables Guardar
    /// while a save is in flight.
    /// </summary>
    private bool _default, _active = true, _busy;
    private string? _error;

    // Numeración propia: cuando se enciende, la sede lleva sus propios
    // prefijos y consecutivos en cada punto de venta; apagada, la del
    // negocio.
    private bool _ownNumbering;
    /// <summary>
    /// The next numbers start at 1, which matches the Min of 1 that NumberField puts on their
    /// inputs.
    /// </summary>
    private long _saleNext = 1, _returnNext = 1;
    private string? _salePrefix, _returnPrefix;

    // El canal fiscal es propio de cada caja física: nunca se hereda de
    // la sede. Por eso el selector vive aquí y no en el panel de sede.
    private FiscalChannelKind _fiscalChannel;

    /// <summary>
    /// Turning the switch on suggests prefixes from the code: trim it, uppercase it, and keep only
    /// ASCII letters, digits and hyphens. For example, " sede 2 " gives "SEDE2", so the sale prefix
    /// becomes "SEDE2-" and the return prefix "SEDE2-DV-". The ??= keeps prefixes that are already
    /// set, so switching off and on again does not overwrite typed values.
    /// </summary>
    private void SetOwnNumbering(bool on)
    {
        _ownNumbering = on;
        if (!on) return;
        // Sugerir prefijos a partir del código de la sede, p. ej. "SEDE2-".
        var sug = new string(((_code ?? "").Trim().ToUpperInvariant())
            .Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
        // "SEDE" is the fallback when the code is empty or none of its characters survive the
        // filter.
        if (sug.Length == 0) sug = "SEDE";
        _salePrefix ??= sug.EndsWith('-') ? sug : sug + "-";
        _returnPrefix ??= _salePrefix + "DV-";
    }

    // Path de borrado del establecimiento, para el atajo «Eliminar»
    // del pie del diálogo.
    private (MasterKind Kind, Guid Id, string Name)? Deletable => Kind switch
    {
        StoreKind.Branch when Branch is not null => (MasterKind.Branch, Branch.Id, "la sucursal " + Branch.Name),
        StoreKind.Warehouse when Warehouse is not null => (MasterKind.Warehouse, Warehouse.Id, "la bodega " + Warehouse.Name),
        StoreKind.Register when Register is not null => (MasterKind.CashRegister, Register.Id, "la caja " + Register.Name),
        _ => null,
    };

    protected override void OnInitialized()
    {
        // The initial branch is the one flagged IsDefault, else the first one, else Guid.Empty.
        // The warehouse and register edit cases overwrite it with the record's own branch.
        _branch = (Branches.FirstOrDefault(b => b.IsDefault) ?? Branches.FirstOrDefault())?.Id ?? Guid.Empty;
        switch (Kind)
        {
            // The when guards send a new branch or warehouse past every case, so it keeps the
            // empty defaults. The unguarded Register case below runs only when Register is null.
            case StoreKind.Branch when Branch is not null:
                _code = Branch.Code; _name = Branch.Name; _address = Branch.Address; _phone = Branch.Phone;
                _priceList = Branch.PriceListId; _active = Branch.IsActive;
                // Numeración propia: activa si la sede trae prefijos; los
                // consecutivos se muestran como el próximo a emitir.
                _ownNumbering = Branch.SalePrefix is not null;
                // Prefixes and next numbers are copied even when they are null or unused, so they
                // survive a later toggle of the switch.
                _salePrefix = Branch.SalePrefix; _returnPrefix = Branch.ReturnPrefix;
                // SaleNextNumber and ReturnNextNumber are loaded as the next numbers to issue.
                _saleNext = Branch.SaleNextNumber; _returnNext = Branch.ReturnNextNumber;
                break;
            case StoreKind.Warehouse when Warehouse is not null:
                _name = Warehouse.Name; _branch = Warehouse.BranchId; _default = Warehouse.IsDefault; _active = Warehouse.IsActive;
                break;
            case StoreKind.Register when Register is not null:
                _code = Register.Code; _name = Register.Name; _branch = Register.BranchId; _active = Register.IsActive;
                _fiscalChannel = Register.FiscalChannel;
                break;
            case StoreKind.Register:
                _code = $"CAJA-{RegisterCount + 1}"; _name = $"CAJA {RegisterCount + 1}";
                break;
        }
    }

    /// <summary>
    /// Clearing _error first removes any stale message before the retry. Only ApiException is
    /// caught and shown; any other exception propagates. The finally block clears _busy whatever
    /// the outcome, so the button enables again after a failure.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true; _error = null;
        try
        {
            switch (Kind)
            {
                case StoreKind.Branch:
                    // With own numbering off, both prefixes go out as null even if the fields
                    // still hold text, while the next numbers are always sent.
                    await Stores.SaveBranchAsync(Branch?.Id, new SaveBranchRequest(_code, _name, _address, _phone,
                        _priceList, _active,
                        _ownNumbering ? _salePrefix : null, _saleNext,
                        _ownNumbering ? _returnPrefix : null, _returnNext));
                    break;
                case StoreKind.Warehouse:
                    await Stores.SaveWarehouseAsync(Warehouse?.Id, new SaveWarehouseRequest(_name, _branch, _default, _active));
                    break;
                // The default case covers Register, matching the default case in RenderFields.
                default:
                    await Stores.SaveRegisterAsync(Register?.Id, new SaveRegisterRequest(_code, _name, _branch, _active, _fiscalChannel));
                    break;
            }
            // The dialog closes only after the save call returns without throwing, and it reports
            // true to the caller.
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>
    /// Stores is used only by SaveAsync.
    /// </summary>
    [Inject] private IStoreClient Stores { get; set; } = default!;

    /// <summary>
    /// The markup is built by hand with fixed sequence numbers per call site, which Blazor's diff
    /// uses to match nodes between renders. Inside the dialog content, DirtyGuard comes first, then
    /// the field grid, then ErrorNotice showing _error, which is null when there is no error.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<DirtyGuard>(0);
            content.CloseComponent();
            content.OpenComponent<MudGrid>(1);
            content.AddComponentParameter(2, "Spacing", 2);
            content.AddAttribute(3, "ChildContent", (RenderFragment)RenderFields);
            content.CloseComponent();
            content.OpenComponent<ErrorNotice>(4);
            content.AddComponentParameter(5, "Message", _error);
            content.CloseComponent();
        }));
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each Item call uses a distinct sequence from 0 to 17 and wraps its content in a region. This
    /// keeps fields that appear or disappear, such as the numbering inputs and the fiscal select,
    /// from upsetting the diff of their siblings.
    /// </summary>
    private void RenderFields(RenderTreeBuilder grid)
    {
        switch (Kind)
        {
            case StoreKind.Branch:
                Item(grid, 0, 12, 4, TextField("Código", 20, "nx-code nx-upper", true, _code, v => _code = v));
                Item(grid, 1, 12, 8, TextField("Nombre", 80, "nx-upper", false, _name, v => _name = v));
                Item(grid, 2, 12, 8, TextField("Dirección", 200, null, false, _address, v => _address = v));
                Item(grid, 3, 12, 4, field =>
                {
                    field.OpenComponent<PhoneField>(0);
                    field.AddComponentParameter(1, "Variant", Variant.Outlined);
                    field.AddComponentParameter(2, "Margin", Margin.Dense);
                    field.AddComponentParameter(3, "Label", "Teléfono");
                    field.AddComponentParameter(4, "Value", _phone);
                    field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _phone = v));
                    field.CloseComponent();
                });
                Item(grid, 4, 12, null, field =>
                {
                    field.OpenComponent<MudSelect<Guid?>>(0);
                    field.AddComponentParameter(1, "Variant", Variant.Outlined);
                    field.AddComponentParameter(2, "Margin", Margin.Dense);
                    field.AddComponentParameter(3, "Label", "Tipo de precio");
                    // Clearable lets _priceList return to null, which per the tooltip means the
                    // normal sale price.
                    field.AddComponentParameter(4, "Clearable", true);
                    field.AddComponentParameter(5, "title", "Vacío: el precio de venta normal");
                    field.AddComponentParameter(6, "Value", _priceList);
                    field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _priceList = v));
                    field.AddAttribute(8, "ChildContent", (RenderFragment)(items =>
                    {
                        // Listas generales, las de esta sede y la ya elegida.
                        foreach (var list in Lists.Where(l => l.BranchId is null || l.BranchId == Branch?.Id || l.Id == _priceList))
                        {
                            items.OpenComponent<MudSelectItem<Guid?>>(0);
                            items.AddComponentParameter(1, "Value", (Guid?)list.Id);
                            items.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, list.Name)));
                            items.CloseComponent();
                        }
                    }));
                    field.CloseComponent();
                });
                Item(grid, 5, 12, null, field =>
                {
                    field.OpenComponent<MudTooltip>(0);
                    field.AddComponentParameter(1, "Text", "Las ventas y devoluciones POS de esta sede llevan su propio prefijo y consecutivo. Apagado: la numeración general del negocio.");
                    field.AddComponentParameter(2, "Arrow", true);
                    field.AddAttribute(3, "ChildContent", (RenderFragment)(tip =>
                    {
                        tip.OpenComponent<MudSwitch<bool>>(0);
                        tip.AddComponentParameter(1, "Value", _ownNumbering);
                        // The switch goes through SetOwnNumbering rather than a plain setter, so
                        // turning it on fills in suggested prefixes.
                        tip.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetOwnNumbering));
                        tip.AddComponentParameter(3, "Color", Color.Primary);
                        tip.AddComponentParameter(4, "Label", "Numeración propia de la sede");
                        tip.CloseComponent();
                    }));
                    field.CloseComponent();
                });
                // The four numbering inputs render only while the switch is on, each at half width
                // on small screens and up.
                if (_ownNumbering)
                {
                    Item(grid, 6, 6, null, TextField("Prefijo ventas", 10, "nx-upper", true, _salePrefix, v => _salePrefix = v));
                    Item(grid, 7, 6, null, NumberField("Siguiente venta", _saleNext, v => _saleNext = v));
                    Item(grid, 8, 6, null, TextField("Prefijo devoluciones", 10, "nx-upper", true, _returnPrefix, v => _returnPrefix = v));
                    Item(grid, 9, 6, null, NumberField("Siguiente devolución", _returnNext, v => _returnNext = v));
                }
                break;
            case StoreKind.Warehouse:
                Item(grid, 10, 12, null, TextField("Nombre de la bodega", 80, "nx-upper", true, _name, v => _name = v));
                Item(grid, 11, 12, null, BranchSelect(Branches));
                Item(grid, 12, 12, null, Switch("Bodega de venta (de aquí descuentan las cajas de la sucursal)", _default, v => _default = v));
                break;
            default:
                Item(grid, 13, 12, 4, TextField("Código", 20, "nx-code nx-upper", true, _code, v => _code = v));
                Item(grid, 14, 12, 8, TextField("Nombre", 60, "nx-upper", false, _name, v => _name = v));
                // The register's branch select lists only active branches, while the warehouse
                // select lists all of them.
                Item(grid, 15, 12, null, BranchSelect(Branches.Where(b => b.IsActive)));
                // The fiscal select appears only when the current country format has fiscal
                // printers. Otherwise _fiscalChannel keeps its loaded or default value and is
                // still sent by SaveAsync.
                if (CountryFormat.Current.FiscalPrinters)
                {
                    Item(grid, 16, 12, null, field =>
                    {
                        field.OpenComponent<MudSelect<FiscalChannelKind>>(0);
                        field.AddComponentParameter(1, "Label", "Documento fiscal");
                        field.AddComponentParameter(2, "Variant", Variant.Outlined);
                        field.AddComponentParameter(3, "Margin", Margin.Dense);
                        field.AddComponentParameter(4, "Value", _fiscalChannel);
                        field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<FiscalChannelKind>(this, v => _fiscalChannel = v));
                        field.AddAttribute(6, "ChildContent", (RenderFragment)(items =>
                        {
                            var channels = new[]
                            {
                                (FiscalChannelKind.None, "Tiquete, sin documento fiscal"),
                                (FiscalChannelKind.FiscalPrinter, "Impresora fiscal de esta caja"),
                                (FiscalChannelKind.DigitalPrinter, "Imprenta digital"),
                                (FiscalChannelKind.FreeForm, "Formas libres"),
                            };
                            foreach (var (channel, label) in channels)
                            {
                                items.OpenComponent<MudSelectItem<FiscalChannelKind>>(0);
                                items.AddComponentParameter(1, "Value", channel);
                                items.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, label)));
                                items.CloseComponent();
                            }
                        }));
                        field.CloseComponent();
                    });
                }
                break;
        }
        // The Activa switch is rendered for every kind and always uses sequence 17.
        Item(grid, 17, 12, null, Switch("Activa", _active, v => _active = v));
    }

    /// <summary>
    /// The delete button is added only when Deletable yields a target. After a delete, the dialog
    /// closes with Ok("eliminado"), which lets the caller tell a delete from a save, which returns
    /// Ok(true). Cancel ends the dialog through MudDialog.Cancel.
    /// </summary>
    private void RenderActions(RenderTreeBuilder actions)
    {
        if (Deletable is { } target)
        {
            actions.OpenComponent<DeleteDialogButton>(0);
            actions.AddComponentParameter(1, "Kind", target.Kind);
            actions.AddComponentParameter(2, "Id", target.Id);
            actions.AddComponentParameter(3, "Name", target.Name);
            actions.AddComponentParameter(4, "OnDeleted", EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok("eliminado"))));
            actions.CloseComponent();
        }
        actions.OpenComponent<MudButton>(5);
        actions.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        actions.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Cancelar")));
        actions.CloseComponent();
        actions.OpenComponent<MudButton>(8);
        actions.AddComponentParameter(9, "Variant", Variant.Filled);
        actions.AddComponentParameter(10, "Color", Color.Primary);
        // The save button is disabled while _busy is set, so a second click cannot start another
        // save before the first one ends.
        actions.AddComponentParameter(11, "Disabled", _busy);
        actions.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        actions.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Guardar")));
        actions.CloseComponent();
    }

    /// <summary>
    /// Item places content in a MudItem of width xs, and adds sm only when it is given; a null sm
    /// leaves the width at xs on every screen. The region scopes the inner sequence numbers 0 to 3,
    /// so they do not clash between items.
    /// </summary>
    private static void Item(RenderTreeBuilder grid, int sequence, int xs, int? sm, RenderFragment content)
    {
        grid.OpenRegion(sequence);
        grid.OpenComponent<MudItem>(0);
        grid.AddComponentParameter(1, "xs", xs);
        if (sm is int small) grid.AddComponentParameter(2, "sm", small);
        grid.AddAttribute(3, "ChildContent", content);
        grid.CloseComponent();
        grid.CloseRegion();
    }

    /// <summary>
    /// TextField returns a fragment instead of rendering directly, so Item can place it. Class and
    /// Required are added only when given, and ValueChanged writes each edit back through set.
    /// </summary>
    private RenderFragment TextField(string label, int maxLength, string? css, bool required, string? value, Action<string> set) => field =>
    {
        field.OpenComponent<MudTextField<string>>(0);
        field.AddComponentParameter(1, "Variant", Variant.Outlined);
        field.AddComponentParameter(2, "Margin", Margin.Dense);
        field.AddComponentParameter(3, "Label", label);
        field.AddComponentParameter(4, "MaxLength", maxLength);
        if (css is not null) field.AddComponentParameter(5, "Class", css);
        if (required) field.AddComponentParameter(6, "Required", true);
        field.AddComponentParameter(7, "Value", value);
        field.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, set));
        field.CloseComponent();
    };

    /// <summary>
    /// NumberField gives its input a minimum of 1 and hides the spin buttons, so values are typed
    /// in.
    /// </summary>
    private RenderFragment NumberField(string label, long value, Action<long> set) => field =>
    {
        field.OpenComponent<MudNumericField<long>>(0);
        field.AddComponentParameter(1, "Variant", Variant.Outlined);
        field.AddComponentParameter(2, "Margin", Margin.Dense);
        field.AddComponentParameter(3, "Label", label);
        field.AddComponentParameter(4, "Min", 1L);
        field.AddComponentParameter(5, "HideSpinButtons", true);
        field.AddComponentParameter(6, "Value", value);
        field.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<long>(this, set));
        field.CloseComponent();
    };

    private RenderFragment Switch(string label, bool value, Action<bool> set) => field =>
    {
        field.OpenComponent<MudSwitch<bool>>(0);
        field.AddComponentParameter(1, "Color", Color.Primary);
        field.AddComponentParameter(2, "Label", label);
        field.AddComponentParameter(3, "Value", value);
        field.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, set));
        field.CloseComponent();
    };

    /// <summary>
    /// BranchSelect always binds _branch, whatever options it receives. The caller decides which
    /// branches to list.
    /// </summary>
    private RenderFragment BranchSelect(IEnumerable<BranchDto> options) => field =>
    {
        field.OpenComponent<MudSelect<Guid>>(0);
        field.AddComponentParameter(1, "Variant", Variant.Outlined);
        field.AddComponentParameter(2, "Margin", Margin.Dense);
        field.AddComponentParameter(3, "Label", "Sucursal");
        field.AddComponentParameter(4, "Value", _branch);
        field.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Guid>(this, v => _branch = v));
        field.AddAttribute(6, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var branch in options)
            {
                items.OpenComponent<MudSelectItem<Guid>>(0);
                items.AddComponentParameter(1, "Value", branch.Id);
                items.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, branch.Name)));
                items.CloseComponent();
            }
        }));
        field.CloseComponent();
    };
}
