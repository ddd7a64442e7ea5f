/*
 * Records a payment received against a balance. On startup it loads the registers that have an
 * open session and the cash, card and transfer payment methods, and picks defaults for the
 * register and the method. The cashier then chooses a register, method and amount, and the dialog
 * returns a ReceivePaymentRequest as its Ok result. BuildRenderTree and RenderFields draw the form
 * from the private fields, and each input's ValueChanged callback writes back into one of those
 * fields. For card payments on an integrated terminal, ChargeAsync runs the amount on the device
 * and copies the approval data into the card fields before Accept closes the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Theming;
namespace Lanverex.UI.Shared;
/// <summary>
/// The render tree is built by hand, so every bit of form state lives in the private fields below
/// and the form is redrawn from them after each event callback.
/// </summary>
public class ReceivePaymentDialog : ComponentBase
{
[CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
[Inject] private IPaymentTerminal Terminal { get; set; } = null!;
[Inject] private IUiPreferenceStore Prefs { get; set; } = null!;
[Inject] private IStoreClient Stores { get; set; } = null!;
/// <summary>
/// Due is only displayed, as the pending balance. Amount, when set, takes priority over it as the
/// starting value of the amount field.
/// </summary>
[Parameter] public decimal? Due { get; set; }
[Parameter] public decimal? Amount { get; set; }

private List<RegisterAdminDto> _registers = new();
private List<PaymentMethodDto> _methods = new();
private Guid? _register;
private PaymentMethodDto? _method;
private decimal _amount;
private decimal? _tendered;
private string? _reference, _approval, _brand, _last4, _error;
private bool _busy, _loading = true;
/// <summary>
/// Change appears only when the tendered sum exceeds the amount. For example, tendered 50000
/// against an amount of 42000 gives "Cambio: " plus the formatted 8000, while tendered 42000 or
/// less gives null and no helper text.
/// </summary>
private string? ChangeText => _tendered is { } t && t > _amount ? "Cambio: " + PosState.Money(t - _amount) : null;
// Identificador de la operación de negocio: sobrevive a los reintentos del
// cliente.
private readonly Guid _operationKey = Guid.NewGuid();

protected override async Task OnInitializedAsync()
{
// If Amount is null and Due is 120000, the field starts at 120000. If both are null it starts at
// 0, which keeps Recibir disabled until a positive value is typed.
_amount = Amount ?? Due ?? 0m;
try
{
// Only registers with an open session may receive money. An empty list makes the dialog show the
// warning alert instead of the form.
_registers = (await Stores.GetRegistersAsync()).Where(r => r.HasOpenSession).ToList();
var methods = await Stores.GetPaymentMethodsAsync();
// Other method kinds are dropped, so every method in the list is cash, card or transfer. This is
// why RenderFields treats any remaining method as a transfer.
_methods = methods.Where(m => m.Kind is PayMethod.Cash or PayMethod.Card or PayMethod.Transfer)
.OrderBy(m => m.SortOrder).ToList();
// The saved "pos.register" preference is used only if it parses as a Guid and matches one of the
// open registers. Otherwise the first open register is chosen, or null when there is none.
var saved = Guid.TryParse(await Prefs.GetAsync("pos.register"), out var g) ? (Guid?)g : null;
_register = _registers.FirstOrDefault(r => r.Id == saved)?.Id ?? _registers.FirstOrDefault()?.Id;
_method = _methods.FirstOrDefault();
}
catch (ApiException ex) { _error = ex.Message; }
// Clearing _loading after the try lets the "no open register" alert appear only once loading is
// done, and not while the lists are still empty because they have not arrived yet.
_loading = false;
}
private async Task ChargeAsync()
{
// _busy disables both the terminal button and Recibir until the charge returns. This keeps the
// same amount from being sent twice.
_busy = true; _error = null;
try
{
// The current _amount is charged, so changing the amount after an approval leaves the approval
// data describing a different value.
var result = await Terminal.ChargeAsync(_amount, "ABONO");
if (!result.Approved) { _error = result.Message; return; }
// Un datáfono rechazado o sin respuesta no se traduce en un recibo:
// el abono exige datos confirmados.
_approval = result.ApprovalCode; _brand = result.CardBrand; _last4 = result.CardLast4;
}
// A terminal that cannot be reached is shown like a decline.
catch (Exception ex) { _error = ex.Message; }
finally { _busy = false; }
}

private void Accept()
{
// The null-forgiving operators rely on Recibir being disabled while no method or register is
// selected. A blank tendered value passes this check, and only an amount that is actually short is
// rejected.
if (_method!.Kind == PayMethod.Cash && _tendered is { } received && received < _amount)
{ _error = "Lo recibido no alcanza para el valor del abono."; return; }
// The reference is enforced only for transfer methods flagged RequiresReference. For an optional
// reference, a blank value is sent as is.
if (_method.RequiresReference && _method.Kind == PayMethod.Transfer && string.IsNullOrWhiteSpace(_reference))
{ _error = "Digite la referencia de la transferencia."; return; }
MudDialog.Close(DialogResult.Ok(new ReceivePaymentRequest(
_register!.Value, _method.Kind, _amount,
// Solo el efectivo declara recibido: la tarjeta y la transferencia
// llevan siempre el valor exacto, no hay cambio que calcular.
_method.Kind == PayMethod.Cash ? _tendered : null,
_method.Id, _reference, _brand, _last4, _approval, null, _operationKey)));
}

protected override void BuildRenderTree(RenderTreeBuilder builder)
{
builder.OpenComponent<MudBlazor.MudDialog>(0);
builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
{
title.OpenElement(2, "div");
title.AddAttribute(3, "class", "nx-dialog-title");
title.OpenComponent<MudText>(4);
title.AddComponentParameter(5, "Typo", Typo.h6);
title.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, MudDialog.Title)));
title.CloseComponent();
title.OpenComponent<DocNumber>(8);
title.AddComponentParameter(9, "Kind", (NumberedDocument?)NumberedDocument.CashReceipt);
title.CloseComponent();
title.CloseElement();
}));
builder.AddAttribute(10, "DialogContent", (RenderFragment)(content =>
{
if (_registers.Count == 0 && !_loading)
{
content.OpenComponent<MudAlert>(11);
content.AddComponentParameter(12, "Severity", Severity.Warning);
content.AddComponentParameter(13, "Dense", true);
content.AddAttribute(14, "ChildContent", (RenderFragment)(alert => alert.AddContent(15, "No hay ninguna caja con turno abierto. Abra un turno en la caja para recibir dinero.")));
content.CloseComponent();
}
else
{
content.OpenComponent<MudGrid>(16);
content.AddComponentParameter(17, "Spacing", 2);
content.AddAttribute(18, "ChildContent", new RenderFragment(RenderFields));
content.CloseComponent();
}
// These sequence numbers continue after the range 19 to 152 used in RenderFields, so each number
// stays tied to a single place in the source.
content.OpenComponent<ErrorNotice>(153);
content.AddComponentParameter(154, "Message", _error);
content.CloseComponent();
}));
builder.AddAttribute(155, "DialogActions", (RenderFragment)(actions =>
{
actions.OpenComponent<MudButton>(156);
actions.AddComponentParameter(157, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
actions.AddAttribute(158, "ChildContent", (RenderFragment)(text => text.AddContent(159, "Cancelar")));
actions.CloseComponent();
actions.OpenComponent<MudButton>(161);
actions.AddComponentParameter(162, "Variant", Variant.Filled);
actions.AddComponentParameter(163, "Color", Color.Primary);
// Recibir stays disabled without a register, without a method, with an amount of zero or less, or
// while a terminal charge is in progress. Accept depends on this for its null-forgiving accesses.
actions.AddComponentParameter(164, "Disabled", !_register.HasValue || _method is null || _amount <= 0m || _busy);
actions.AddComponentParameter(165, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Accept));
actions.AddAttribute(166, "ChildContent", (RenderFragment)(text => text.AddContent(167, "Recibir")));
actions.CloseComponent();
}));
builder.CloseComponent();
}

private void RenderFields(RenderTreeBuilder grid)
{
// The pending-balance line appears only when Due is given. It keeps showing Due even after the
// amount field is edited.
if (Due is { } due)
{
grid.OpenComponent<MudItem>(19);
grid.AddComponentParameter(20, "xs", 12);
grid.AddAttribute(21, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudText>(22);
item.AddComponentParameter(23, "Typo", Typo.body2);
item.AddAttribute(24, "ChildContent", (RenderFragment)(text =>
{
text.AddContent(25, "Saldo pendiente: ");
text.OpenElement(26, "strong");
text.AddContent(27, PosState.Money(due));
text.CloseElement();
}));
item.CloseComponent();
}));
grid.CloseComponent();
}
grid.OpenComponent<MudItem>(28);
grid.AddComponentParameter(29, "xs", 12);
grid.AddComponentParameter(30, "sm", 6);
grid.AddAttribute(31, "ChildContent", (RenderFragment)(item =>
{
// The select is typed Guid? so that its value matches _register directly. The null that appears
// when no register exists therefore needs no conversion.
item.OpenComponent<MudSelect<Guid?>>(32);
item.AddComponentParameter(33, "Variant", Variant.Outlined);
item.AddComponentParameter(34, "Margin", Margin.Dense);
item.AddComponentParameter(35, "Label", "Caja que recibe");
item.AddComponentParameter(36, "Value", _register);
item.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _register = v));
item.AddAttribute(38, "ChildContent", (RenderFragment)(options =>
{
foreach (var r in _registers)
{
options.OpenComponent<MudSelectItem<Guid?>>(39);
options.AddComponentParameter(40, "Value", (Guid?)r.Id);
options.AddAttribute(41, "ChildContent", (RenderFragment)(text =>
{
text.AddContent(42, r.Name);
text.AddMarkupContent(43, " · ");
text.AddContent(44, r.BranchName);
}));
options.CloseComponent();
}
}));
item.CloseComponent();
}));
grid.CloseComponent();
grid.OpenComponent<MudItem>(46);
grid.AddComponentParameter(47, "xs", 12);
grid.AddComponentParameter(48, "sm", 6);
grid.AddAttribute(49, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudSelect<PaymentMethodDto>>(50);
item.AddComponentParameter(51, "Variant", Variant.Outlined);
item.AddComponentParameter(52, "Margin", Margin.Dense);
item.AddComponentParameter(53, "Value", _method);
item.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<PaymentMethodDto>(this, m => _method = m));
item.AddComponentParameter(55, "Label", "Medio de pago");
// ToStringFunc tolerates null, because the select can be rendered before a method is chosen or
// when the method list is empty.
item.AddComponentParameter(56, "ToStringFunc", new Func<PaymentMethodDto, string>(m => m?.Name ?? string.Empty));
item.AddAttribute(57, "ChildContent", (RenderFragment)(options =>
{
foreach (var m in _methods)
{
options.OpenComponent<MudSelectItem<PaymentMethodDto>>(58);
options.AddComponentParameter(59, "Value", m);
options.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, m.Name)));
options.CloseComponent();
}
}));
item.CloseComponent();
}));
grid.CloseComponent();
grid.OpenComponent<MudItem>(63);
grid.AddComponentParameter(64, "xs", 12);
grid.AddComponentParameter(65, "sm", 6);
grid.AddAttribute(66, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudNumericField<decimal>>(67);
item.AddComponentParameter(68, "Variant", Variant.Outlined);
item.AddComponentParameter(69, "Margin", Margin.Dense);
item.AddComponentParameter(70, "Class", "nx-amount");
item.AddComponentParameter(71, "Label", "Valor");
item.AddComponentParameter(72, "Min", 0m);
item.AddComponentParameter(73, "Format", CountryFormat.AmountFormat);
// Immediate updates _amount on each keystroke instead of on blur. The Recibir disabled state and
// the change text then follow the typing.
item.AddComponentParameter(74, "Immediate", true);
item.AddComponentParameter(75, "Value", _amount);
item.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _amount = v));
item.CloseComponent();
}));
grid.CloseComponent();
// The method-specific fields depend on the kind of the selected method. Switching methods redraws
// this section but leaves the values already typed into the other fields in place.
if (_method?.Kind == PayMethod.Cash)
{
grid.OpenComponent<MudItem>(77);
grid.AddComponentParameter(78, "xs", 12);
grid.AddComponentParameter(79, "sm", 6);
grid.AddAttribute(80, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudNumericField<decimal?>>(81);
item.AddComponentParameter(82, "Variant", Variant.Outlined);
item.AddComponentParameter(83, "Margin", Margin.Dense);
item.AddComponentParameter(84, "Class", "nx-amount");
item.AddComponentParameter(85, "Label", "Recibido");
item.AddComponentParameter(86, "Min", (decimal?)0m);
item.AddComponentParameter(87, "Format", CountryFormat.AmountFormat);
// The helper text is recomputed on every render, so it follows both the amount and the tendered
// value.
item.AddComponentParameter(88, "HelperText", ChangeText);
item.AddComponentParameter(89, "Value", _tendered);
item.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<decimal?>(this, v => _tendered = v));
item.CloseComponent();
}));
grid.CloseComponent();
}
else if (_method?.Kind == PayMethod.Card)
{
grid.OpenComponent<MudItem>(91);
grid.AddComponentParameter(92, "xs", 12);
grid.AddComponentParameter(93, "sm", 6);
grid.AddAttribute(94, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudTextField<string>>(95);
item.AddComponentParameter(96, "Variant", Variant.Outlined);
item.AddComponentParameter(97, "Margin", Margin.Dense);
item.AddComponentParameter(98, "Label", "Aprobación");
item.AddComponentParameter(99, "MaxLength", 40);
item.AddComponentParameter(100, "Class", "nx-code");
// The card fields can be filled by hand from a standalone terminal's voucher. The helper text
// points to the terminal button only when one is integrated.
item.AddComponentParameter(101, "HelperText", Terminal.IsIntegrated ? "O cobre en " + Terminal.Name : null);
item.AddComponentParameter(102, "Value", _approval);
item.AddComponentParameter(103, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _approval = v));
item.CloseComponent();
}));
grid.CloseComponent();
grid.OpenComponent<MudItem>(105);
grid.AddComponentParameter(106, "xs", 6);
grid.AddComponentParameter(107, "sm", 3);
grid.AddAttribute(108, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudTextField<string>>(109);
item.AddComponentParameter(110, "Variant", Variant.Outlined);
item.AddComponentParameter(111, "Margin", Margin.Dense);
item.AddComponentParameter(112, "Label", "Franquicia");
item.AddComponentParameter(113, "MaxLength", 40);
item.AddComponentParameter(114, "Value", _brand);
item.AddComponentParameter(115, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _brand = v));
item.CloseComponent();
}));
grid.CloseComponent();
grid.OpenComponent<MudItem>(117);
grid.AddComponentParameter(118, "xs", 6);
grid.AddComponentParameter(119, "sm", 3);
grid.AddAttribute(120, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudTextField<string>>(121);
item.AddComponentParameter(122, "Variant", Variant.Outlined);
item.AddComponentParameter(123, "Margin", Margin.Dense);
item.AddComponentParameter(124, "Label", "Últimos 4");
item.AddComponentParameter(125, "MaxLength", 4);
item.AddComponentParameter(126, "InputMode", InputMode.numeric);
item.AddComponentParameter(127, "Class", "nx-digits");
item.AddComponentParameter(128, "Value", _last4);
item.AddComponentParameter(129, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _last4 = v));
item.CloseComponent();
}));
grid.CloseComponent();
// The charge button exists only for an integrated terminal. Its result fills _approval, _brand and
// _last4, which remain editable afterwards.
if (Terminal.IsIntegrated)
{
grid.OpenComponent<MudItem>(130);
grid.AddComponentParameter(131, "xs", 12);
grid.AddComponentParameter(132, "sm", 6);
grid.AddComponentParameter(133, "Class", "d-flex align-center");
grid.AddAttribute(134, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudButton>(135);
item.AddComponentParameter(136, "Variant", Variant.Outlined);
item.AddComponentParameter(137, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm-1 14H5c-.55 0-1-.45-1-1v-5h16v5c0 .55-.45 1-1 1zm1-10H4V6h16v2z\"/>");
item.AddComponentParameter(138, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ChargeAsync));
item.AddComponentParameter(139, "Disabled", _busy);
item.AddAttribute(140, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(141, "Cobrar en el datáfono")));
item.CloseComponent();
}));
grid.CloseComponent();
}
}
else if (_method is not null)
{
grid.OpenComponent<MudItem>(142);
grid.AddComponentParameter(143, "xs", 12);
grid.AddComponentParameter(144, "sm", 6);
grid.AddAttribute(145, "ChildContent", (RenderFragment)(item =>
{
item.OpenComponent<MudTextField<string>>(146);
item.AddComponentParameter(147, "Variant", Variant.Outlined);
item.AddComponentParameter(148, "Margin", Margin.Dense);
// The label marks the reference as mandatory, matching the check Accept makes for transfers that
// require it.
item.AddComponentParameter(149, "Label", _method.RequiresReference ? "Referencia (obligatoria)" : "Referencia");
item.AddComponentParameter(150, "MaxLength", 60);
item.AddComponentParameter(151, "Value", _reference);
item.AddComponentParameter(152, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _reference = v));
item.CloseComponent();
}));
grid.CloseComponent();
}
}
}
