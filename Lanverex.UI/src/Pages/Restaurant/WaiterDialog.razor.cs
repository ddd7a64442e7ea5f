/*
 * Edits an existing waiter, or creates one when Waiter is null, inside a MudBlazor dialog whose
 * form is built by hand in BuildRenderTree. OnInitializedAsync copies the waiter's values into
 * private fields and then loads the branch list and, with the "users.manage" permission, the user
 * list. Rendering reads those fields, and each input's ValueChanged callback writes back to them.
 * SaveAsync packs the fields into a SaveWaiterRequest and closes the dialog with the server's
 * reply, while an ApiException leaves the dialog open and shows its message. Deleting closes it
 * with true instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Restaurant;

public class WaiterDialog : ComponentBase
{
	[Inject] private ClientSession Session { get; set; } = null!;
	[Inject] private IAdminClient Admin { get; set; } = null!;
	[Inject] private IStoreClient Stores { get; set; } = null!;
	[Inject] private IWaitersClient Waiters { get; set; } = null!;

	/// <summary>
	/// Cascaded by the dialog host. SaveAsync and the action buttons dereference it with "!", so
	/// the component only works when opened as a dialog.
	/// </summary>
	[CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

	/// <summary>
	/// Null means a new waiter. When set, it prefills the form and adds the delete button and the
	/// switch that clears the PIN.
	/// </summary>
	[Parameter] public WaiterDto? Waiter { get; set; }

	/// <summary>
	/// Bound to the text inputs. _pin is never prefilled, even when editing, because the DTO only
	/// exposes HasPin; the tooltip tells the user that leaving it empty keeps the current PIN.
	/// </summary>
	private string? _code, _name, _document, _phone, _pin;
	/// <summary>
	/// Starts at 1 for a new waiter. The numeric field limits it to 0.1 through 10.
	/// </summary>
	private decimal _points = 1m;
	/// <summary>
	/// Replaced wholesale by the multi-select callback. The branch tooltip tells the user that an
	/// empty set means every branch offers the waiter.
	/// </summary>
	private IReadOnlyCollection<Guid> _branchIds = new HashSet<Guid>();
	private bool _active = true;
	/// <summary>
	/// Empty until loading finishes and after a failed load, so rendering never meets null. The
	/// branch and user selectors are hidden while their list is too short.
	/// </summary>
	private IReadOnlyList<BranchDto> _branches = Array.Empty<BranchDto>();
	private IReadOnlyList<UserDto> _users = Array.Empty<UserDto>();
	private Guid? _userId;
	private string? _error;
	/// <summary>
	/// When _clearPin is true, the PIN input is disabled and SaveAsync sends a null PIN with the
	/// clear flag. _busy disables Save while a request is in flight.
	/// </summary>
	private bool _clearPin, _busy;

	/// <summary>
	/// The waiter's values must be copied first, because the branch and user filters below read
	/// _branchIds and _userId. Without the permission, _users stays empty and the user selector is
	/// hidden, yet _userId keeps the waiter's existing link and is sent back unchanged on save. A
	/// failed load becomes an empty list, which hides the matching selector.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		if (Waiter is not null)
		{
			_code = Waiter.Code;
			_name = Waiter.Name;
			_document = Waiter.DocumentNumber;
			_phone = Waiter.Phone;
			_userId = Waiter.UserId;
			_points = Waiter.TipPoints;
			// Copied into a new set, so selecting branches never touches the DTO's own collection.
			_branchIds = new HashSet<Guid>(Waiter.BranchIds);
			_active = Waiter.IsActive;
		}
		try
		{
			var all = await Stores.GetBranchesAsync();
			// Las inactivas no se pueden guardar: una sede desactivada queda
			// fuera de la lista salvo que el mesero ya esté asignado a ella,
			// así su etiqueta no se pierde al editar.
			_branches = all.Where(b => b.IsActive || _branchIds.Contains(b.Id)).ToList();
		}
		catch (ApiException) { _branches = Array.Empty<BranchDto>(); }
		// Sólo quien tiene "Administrar usuarios" los maneja; el resto no arma la lista.
		if (Session.Has("users.manage"))
			try
			{
				// Los inactivos no se pueden elegir, pero el del mesero ya com-
				// binado debe seguir en la lista para no perderse al editar.
				_users = (await Admin.GetUsersAsync())
					.Where(u => u.IsActive || u.Id == _userId)
					.OrderBy(u => u.DisplayName).ToList();
			}
			catch (ApiException) { _users = Array.Empty<UserDto>(); }
	}

	/// <summary>
	/// Called by the Save button.
	/// </summary>
	private async Task SaveAsync()
	{
		// Clearing _error first removes the message from a previous failed attempt. _busy stays
		// true across the await, so the disabled button blocks a second submit, and the finally
		// block re-enables it on success or failure.
		_busy = true;
		_error = null;
		try
		{
			var branches = _branchIds.ToList();
			// Null code or name go out as empty strings. The PIN is withheld whenever clearing is
			// on: with "1234" typed and the switch on, the request carries a null PIN and true.
			var request = new SaveWaiterRequest(_code ?? "", _name ?? "", _document, _phone,
				branches, _userId, _points, _active, _clearPin ? null : _pin, _clearPin);
			// Waiter?.Id is null for a new waiter. Close is only reached when the call returns, so
			// the caller gets whatever SaveWaiterAsync returned, and a thrown ApiException keeps
			// the dialog open.
			MudDialog!.Close(DialogResult.Ok(await Waiters.SaveWaiterAsync(Waiter?.Id, request)));
		}
		catch (ApiException ex) { _error = ex.Message; }
		finally { _busy = false; }
	}

	/// <summary>
	/// The sequence numbers are fixed literals, so each render's output is diffed against the
	/// previous one by position. Each nested lambda is the RenderFragment for the component opened
	/// just before it.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<MudBlazor.MudDialog>(0);
		builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
		{
			content.OpenComponent<DirtyGuard>(2);
			content.CloseComponent();
			content.OpenComponent<MudGrid>(4);
			content.AddComponentParameter(5, "Spacing", 2);
			content.AddAttribute(6, "ChildContent", (RenderFragment)(grid =>
			{
				grid.OpenComponent<MudItem>(7);
				grid.AddComponentParameter(8, "xs", 12);
				grid.AddComponentParameter(9, "sm", 4);
				grid.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
				{
					// The field has a 10-character limit and is focused first when the dialog
					// opens.
					item.OpenComponent<MudTextField<string>>(11);
					item.AddComponentParameter(12, "Variant", Variant.Outlined);
					item.AddComponentParameter(13, "Margin", Margin.Dense);
					item.AddComponentParameter(14, "Label", "Código");
					item.AddComponentParameter(15, "Required", true);
					item.AddComponentParameter(16, "RequiredError", "Obligatorio");
					item.AddComponentParameter(17, "AutoFocus", true);
					item.AddComponentParameter(18, "MaxLength", 10);
					item.AddComponentParameter(19, "Class", "nx-code nx-upper");
					item.AddComponentParameter(20, "Value", _code);
					item.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _code = v));
					item.CloseComponent();
				}));
				grid.CloseComponent();

				grid.OpenComponent<MudItem>(23);
				grid.AddComponentParameter(24, "xs", 12);
				grid.AddComponentParameter(25, "sm", 8);
				grid.AddAttribute(26, "ChildContent", (RenderFragment)(item =>
				{
					item.OpenComponent<MudTextField<string>>(27);
					item.AddComponentParameter(28, "Variant", Variant.Outlined);
					item.AddComponentParameter(29, "Margin", Margin.Dense);
					item.AddComponentParameter(30, "Label", "Nombre");
					item.AddComponentParameter(31, "Required", true);
					item.AddComponentParameter(32, "RequiredError", "Obligatorio");
					item.AddComponentParameter(33, "MaxLength", 120);
					item.AddComponentParameter(34, "Class", "nx-upper");
					item.AddComponentParameter(35, "Value", _name);
					item.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _name = v));
					item.CloseComponent();
				}));
				grid.CloseComponent();

				grid.OpenComponent<MudItem>(38);
				grid.AddComponentParameter(39, "xs", 12);
				grid.AddComponentParameter(40, "sm", 6);
				grid.AddAttribute(41, "ChildContent", (RenderFragment)(item =>
				{
					item.OpenComponent<MudTextField<string>>(42);
					item.AddComponentParameter(43, "Variant", Variant.Outlined);
					item.AddComponentParameter(44, "Margin", Margin.Dense);
					item.AddComponentParameter(45, "Label", "Documento");
					item.AddComponentParameter(46, "MaxLength", 20);
					item.AddComponentParameter(47, "Value", _document);
					item.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _document = v));
					item.CloseComponent();
				}));
				grid.CloseComponent();

				grid.OpenComponent<MudItem>(50);
				grid.AddComponentParameter(51, "xs", 12);
				grid.AddComponentParameter(52, "sm", 6);
				grid.AddAttribute(53, "ChildContent", (RenderFragment)(item =>
				{
					item.OpenComponent<PhoneField>(54);
					item.AddComponentParameter(55, "Variant", Variant.Outlined);
					item.AddComponentParameter(56, "Margin", Margin.Dense);
					item.AddComponentParameter(57, "Label", "Teléfono");
					item.AddComponentParameter(58, "MaxLength", 20);
					item.AddComponentParameter(59, "Value", _phone);
					item.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _phone = v));
					item.CloseComponent();
				}));
				grid.CloseComponent();

				grid.OpenComponent<MudItem>(62);
				grid.AddComponentParameter(63, "xs", 12);
				grid.AddComponentParameter(64, "sm", 6);
				grid.AddAttribute(65, "ChildContent", (RenderFragment)(item =>
				{
					// Read from the DTO, not from _clearPin. The tooltip, the placeholder and the
					// clear switch reflect whether the saved waiter already had a PIN.
					var hasPin = Waiter?.HasPin ?? false;
					item.OpenComponent<MudTooltip>(66);
					item.AddComponentParameter(67, "Text", hasPin
						? "Lo pide el tomapedidos para saber quién toma el pedido. Vacío: se conserva el actual."
						: "Lo pide el tomapedidos para saber quién toma el pedido. Sin PIN, el mesero se elige con un toque.");
					item.AddComponentParameter(68, "Arrow", true);
					item.AddComponentParameter(69, "Placement", Placement.Right);
					item.AddComponentParameter(70, "RootClass", "d-block");
					item.AddAttribute(71, "ChildContent", (RenderFragment)(tip =>
					{
						tip.OpenComponent<MudTextField<string>>(72);
						tip.AddComponentParameter(73, "Variant", Variant.Outlined);
						tip.AddComponentParameter(74, "Margin", Margin.Dense);
						tip.AddComponentParameter(75, "Label", "PIN del mesero (4 a 6 números)");
						// A password input with a numeric keypad and at most 6 characters. The
						// placeholder "(guardado)" signals a stored PIN without showing it.
						tip.AddComponentParameter(76, "InputType", InputType.Password);
						tip.AddComponentParameter(77, "InputMode", InputMode.numeric);
						tip.AddComponentParameter(78, "MaxLength", 6);
						// The typed _pin stays in memory while disabled but is not sent, because
						// SaveAsync checks _clearPin.
						tip.AddComponentParameter(79, "Disabled", _clearPin);
						tip.AddComponentParameter(80, "Placeholder", hasPin ? "(guardado)" : "");
						tip.AddComponentParameter(81, "Value", _pin);
						tip.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _pin = v));
						tip.CloseComponent();
					}));
					item.CloseComponent();
				}));
				grid.CloseComponent();

				grid.OpenComponent<MudItem>(84);
				grid.AddComponentParameter(85, "xs", 12);
				grid.AddComponentParameter(86, "sm", 6);
				grid.AddAttribute(87, "ChildContent", (RenderFragment)(item =>
				{
					item.OpenComponent<MudTooltip>(88);
					item.AddComponentParameter(89, "Text", "En el reparto de propinas en pool: 1 lo normal; 1,5 recibe la mitad más.");
					item.AddComponentParameter(90, "Arrow", true);
					item.AddComponentParameter(91, "Placement", Placement.Right);
					item.AddComponentParameter(92, "RootClass", "d-block");
					item.AddAttribute(93, "ChildContent", (RenderFragment)(tip =>
					{
						tip.OpenComponent<MudNumericField<decimal>>(94);
						tip.AddComponentParameter(95, "Variant", Variant.Outlined);
						tip.AddComponentParameter(96, "Margin", Margin.Dense);
						tip.AddComponentParameter(97, "Label", "Puntos de propina");
						tip.AddComponentParameter(98, "Min", 0.1m);
						tip.AddComponentParameter(99, "Max", 10m);
						// From the default of 1, one step up gives 1.5. The format "0.##" displays
						// 1.5 rather than 1.50, and 2 rather than 2.00.
						tip.AddComponentParameter(100, "Step", 0.5m);
						tip.AddComponentParameter(101, "Format", "0.##");
						tip.AddComponentParameter(102, "Value", _points);
						tip.AddComponentParameter(103, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => _points = v));
						tip.CloseComponent();
					}));
					item.CloseComponent();
				}));
				grid.CloseComponent();

				// Shown only when the user list loaded and passed the filters, which needs both
				// the permission and a successful call.
				if (_users.Count > 0)
				{
					grid.OpenComponent<MudItem>(104);
					grid.AddComponentParameter(105, "xs", 12);
					grid.AddComponentParameter(106, "sm", 6);
					grid.AddAttribute(107, "ChildContent", (RenderFragment)(item =>
					{
						item.OpenComponent<MudTooltip>(108);
						item.AddComponentParameter(109, "Text", "Si el mesero entra a la caja con su usuario, al abrir mesas queda elegido solo.");
						item.AddComponentParameter(110, "Arrow", true);
						item.AddComponentParameter(111, "Placement", Placement.Right);
						item.AddComponentParameter(112, "RootClass", "d-block");
						item.AddAttribute(113, "ChildContent", (RenderFragment)(tip =>
						{
							// Typed as Guid? so that clearing the select writes null to _userId,
							// which unlinks the user on save.
							tip.OpenComponent<MudSelect<Guid?>>(114);
							tip.AddComponentParameter(115, "Variant", Variant.Outlined);
							tip.AddComponentParameter(116, "Margin", Margin.Dense);
							tip.AddComponentParameter(117, "Label", "Usuario con que entra");
							tip.AddComponentParameter(118, "Clearable", true);
							tip.AddComponentParameter(119, "Placeholder", "Sin usuario");
							tip.AddComponentParameter(120, "Value", _userId);
							tip.AddComponentParameter(121, "ValueChanged", EventCallback.Factory.Create<Guid?>(this, v => _userId = v));
							tip.AddAttribute(122, "ChildContent", (RenderFragment)(options =>
							{
								foreach (var u in _users)
								{
									options.OpenComponent<MudSelectItem<Guid?>>(123);
									// Cast to Guid? so the item's value type matches
									// MudSelect<Guid?>.
									options.AddComponentParameter(124, "Value", (Guid?)u.Id);
									options.AddAttribute(125, "ChildContent", (RenderFragment)(text => text.AddContent(126, u.DisplayName)));
									options.CloseComponent();
								}
							}));
							tip.CloseComponent();
						}));
						item.CloseComponent();
					}));
					grid.CloseComponent();
				}

				// With zero or one branch listed, the selector is hidden and _branchIds keeps what
				// was loaded, which is an empty set for a new waiter.
				if (_branches.Count > 1)
				{
					grid.OpenComponent<MudItem>(127);
					grid.AddComponentParameter(128, "xs", 12);
					grid.AddComponentParameter(129, "sm", 6);
					grid.AddAttribute(130, "ChildContent", (RenderFragment)(item =>
					{
						item.OpenComponent<MudTooltip>(131);
						item.AddComponentParameter(132, "Text", "Los equipos de estas sedes lo ofrecen al abrir mesas. Sin ninguna marcada, lo ofrecen todas.");
						item.AddComponentParameter(133, "Arrow", true);
						item.AddComponentParameter(134, "Placement", Placement.Right);
						item.AddComponentParameter(135, "RootClass", "d-block");
						item.AddAttribute(136, "ChildContent", (RenderFragment)(tip =>
						{
							tip.OpenComponent<MudSelect<Guid>>(137);
							tip.AddComponentParameter(138, "Variant", Variant.Outlined);
							tip.AddComponentParameter(139, "Margin", Margin.Dense);
							tip.AddComponentParameter(140, "MultiSelection", true);
							tip.AddComponentParameter(141, "Label", "Sedes");
							tip.AddComponentParameter(142, "Placeholder", "Todas las sedes");
							// Turns a selected id into its name from _branches for the select's
							// text. An id not found there shows as "".
							tip.AddComponentParameter(143, "ToStringFunc",
								new Func<Guid, string>(id => _branches.FirstOrDefault(b => b.Id == id)?.Name ?? ""));
							tip.AddComponentParameter(144, "SelectedValues", _branchIds);
							// The multi-select hands back its whole selection, which becomes the
							// new _branchIds that SaveAsync sends.
							tip.AddComponentParameter(145, "SelectedValuesChanged",
								EventCallback.Factory.Create<IReadOnlyCollection<Guid>>(this, v => _branchIds = v));
							tip.AddAttribute(146, "ChildContent", (RenderFragment)(options =>
							{
								foreach (var b in _branches)
								{
									options.OpenComponent<MudSelectItem<Guid>>(147);
									options.AddComponentParameter(148, "Value", b.Id);
									options.AddAttribute(149, "ChildContent", (RenderFragment)(text => text.AddContent(150, b.Name)));
									options.CloseComponent();
								}
							}));
							tip.CloseComponent();
						}));
						item.CloseComponent();
					}));
					grid.CloseComponent();
				}

				grid.OpenComponent<MudItem>(151);
				grid.AddComponentParameter(152, "xs", 12);
				grid.AddAttribute(153, "ChildContent", (RenderFragment)(item =>
				{
					item.OpenComponent<MudSwitch<bool>>(154);
					item.AddComponentParameter(155, "Color", Color.Primary);
					item.AddComponentParameter(156, "Label", "Activo (se ofrece al abrir mesas)");
					item.AddComponentParameter(157, "Value", _active);
					item.AddComponentParameter(158, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _active = v));
					item.CloseComponent();
					// Only a saved waiter that already has a PIN gets this switch, since there is
					// nothing to clear otherwise.
					if (Waiter?.HasPin ?? false)
					{
						item.OpenComponent<MudSwitch<bool>>(159);
						item.AddComponentParameter(160, "Color", Color.Warning);
						item.AddComponentParameter(161, "Label", "Quitarle el PIN");
						item.AddComponentParameter(162, "Value", _clearPin);
						item.AddComponentParameter(163, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => _clearPin = v));
						item.CloseComponent();
					}
				}));
				grid.CloseComponent();
			}));
			content.CloseComponent();
			// Shows the message SaveAsync stored from the last ApiException. It is null after a
			// success or before any attempt.
			content.OpenComponent<ErrorNotice>(165);
			content.AddComponentParameter(166, "Message", _error);
			content.CloseComponent();
		}));
		builder.AddAttribute(167, "DialogActions", (RenderFragment)(actions =>
		{
			// A new waiter has no Id yet, so only existing ones get a delete button.
			if (Waiter is not null)
			{
				actions.OpenComponent<DeleteDialogButton>(168);
				actions.AddComponentParameter(169, "Kind", MasterKind.Waiter);
				actions.AddComponentParameter(170, "Id", Waiter.Id);
				actions.AddComponentParameter(171, "Name", "el mesero " + Waiter.Name);
				// A delete closes the dialog with Ok(true), while a save closes it with the saved
				// waiter. The caller can use the result to tell which happened.
				actions.AddComponentParameter(172, "OnDeleted",
					EventCallback.Factory.Create(this, () => MudDialog!.Close(DialogResult.Ok(true))));
				actions.CloseComponent();
			}
			actions.OpenComponent<MudButton>(173);
			// Closes with a canceled result and sends nothing, discarding any edits.
			actions.AddComponentParameter(174, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog!.Cancel()));
			actions.AddAttribute(175, "ChildContent", (RenderFragment)(text => text.AddContent(176, "Cancelar")));
			actions.CloseComponent();
			actions.OpenComponent<MudButton>(178);
			actions.AddComponentParameter(179, "Variant", Variant.Filled);
			actions.AddComponentParameter(180, "Color", Color.Primary);
			actions.AddComponentParameter(181, "Class", "nx-save-key");
			// Re-evaluated on each render, so the button is greyed out while SaveAsync awaits the
			// server.
			actions.AddComponentParameter(182, "Disabled", _busy);
			actions.AddComponentParameter(183, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
			actions.AddAttribute(184, "ChildContent", (RenderFragment)(text => text.AddContent(185, "Guardar")));
			actions.CloseComponent();
		}));
		builder.CloseComponent();
	}
}
