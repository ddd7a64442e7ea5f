/*
 * A MudBlazor dialog for creating or editing a ledger account, with its markup built by hand in
 * BuildRenderTree. When Account is null it works in create mode: the code field is editable and
 * focused, and there is no active switch and no delete button. Otherwise OnInitialized copies
 * Account into the private fields and the code is locked. Field edits write straight into those
 * fields through ValueChanged callbacks, and the save button calls SaveAsync, which closes the
 * dialog with the saved account or shows the API error inline.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

public class LedgerAccountDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the enclosing dialog host; Close and Cancel on it are how save, delete and
    /// cancel hand their result back to whoever opened the dialog.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter]
    public LedgerAccountDto? Account { get; set; }

    private string? _code;
    private string? _name;
    /// <summary>
    /// Defaults to true so a new account starts active, though the create request does not carry
    /// this flag.
    /// </summary>
    private bool _isActive = true;
    private bool _requiresThirdParty;
    private string? _error;
    /// <summary>
    /// True while a save request is in flight; the save button reads it to stay disabled and block
    /// a second submit.
    /// </summary>
    private bool _busy;

    protected override void OnInitialized()
    {
        // OnInitialized runs once, so a later change to Account from the parent does not reseed
        // these fields.
        if (Account is { } a)
        {
            _code = a.Code;
            _name = a.Name;
            _isActive = a.IsActive;
            _requiresThirdParty = a.RequiresThirdParty;
        }
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // The null-forgiving _code and _name rely on the save button being disabled while
            // either is blank. An update is keyed by the original Account.Code, which is why the
            // code field is locked when editing.
            var saved = Account is null
                ? await Ledger.CreateLedgerAccountAsync(
                    new CreateLedgerAccountRequest(_code!, _name!, _requiresThirdParty), default)
                : await Ledger.UpdateLedgerAccountAsync(
                    Account.Code, new UpdateLedgerAccountRequest(_name!, _isActive, _requiresThirdParty), default);
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught and shown through ErrorNotice; any other exception
            // propagates, with finally still clearing _busy so the button re-enables.
            _error = ex.Message;
        }
        finally { _busy = false; }
    }

    [Inject] private ILedgerClient Ledger { get; set; } = null!;

    /// <summary>
    /// Each RenderFragment has its own sequence space, so numbering restarts at 0 in every method
    /// and lambda. Numbers must be literal and unique within one builder for the renderer's diffing
    /// to match elements between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // DirtyGuard is rendered with no parameters at all.
        builder.OpenComponent<DirtyGuard>(0);
        builder.CloseComponent();

        builder.OpenComponent<MudGrid>(1);
        builder.AddComponentParameter(2, "Spacing", 2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderFields);
        builder.CloseComponent();

        builder.OpenComponent<ErrorNotice>(4);
        builder.AddComponentParameter(5, "Message", _error);
        builder.CloseComponent();
    }

    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudItem>(0);
        builder.AddComponentParameter(1, "xs", 12);
        builder.AddComponentParameter(2, "sm", 5);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Label", "Código");
            item.AddComponentParameter(2, "Required", true);
            item.AddComponentParameter(3, "RequiredError", "Obligatorio");
            // Locked in edit mode because the update request addresses the account by its existing
            // code and has no field for a new one.
            item.AddComponentParameter(4, "Disabled", Account is not null);
            item.AddComponentParameter(5, "Variant", Variant.Outlined);
            item.AddComponentParameter(6, "Margin", Margin.Dense);
            item.AddComponentParameter(7, "MaxLength", 12);
            item.AddComponentParameter(8, "InputMode", InputMode.numeric);
            // Focus goes to the code field when creating and to the name field when editing, so
            // exactly one of the two text fields autofocuses.
            item.AddComponentParameter(9, "AutoFocus", Account is null);
            item.AddComponentParameter(10, "Value", _code);
            item.AddComponentParameter(11, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _code = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        // Sequence numbers continue at 4 and 8 in this builder because 0 to 3 are taken by the
        // first item.
        builder.OpenComponent<MudItem>(4);
        builder.AddComponentParameter(5, "xs", 12);
        builder.AddComponentParameter(6, "sm", 7);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudTextField<string>>(0);
            item.AddComponentParameter(1, "Label", "Nombre");
            item.AddComponentParameter(2, "Required", true);
            item.AddComponentParameter(3, "RequiredError", "Obligatorio");
            item.AddComponentParameter(4, "Variant", Variant.Outlined);
            item.AddComponentParameter(5, "Margin", Margin.Dense);
            item.AddComponentParameter(6, "MaxLength", 120);
            item.AddComponentParameter(7, "AutoFocus", Account is not null);
            item.AddComponentParameter(8, "Value", _name);
            item.AddComponentParameter(9, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _name = value));
            item.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudItem>(8);
        builder.AddComponentParameter(9, "xs", 12);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudSwitch<bool>>(0);
            item.AddComponentParameter(1, "Color", Color.Primary);
            item.AddComponentParameter(2, "Label", "Pide tercero");
            item.AddComponentParameter(3, "Value", _requiresThirdParty);
            item.AddComponentParameter(4, "ValueChanged",
                EventCallback.Factory.Create<bool>(this, value => _requiresThirdParty = value));
            item.CloseComponent();

            // The active switch appears only when editing, since only UpdateLedgerAccountRequest
            // sends _isActive.
            if (Account is not null)
            {
                item.OpenComponent<MudSwitch<bool>>(5);
                item.AddComponentParameter(6, "Color", Color.Primary);
                item.AddComponentParameter(7, "Label", "Activa");
                item.AddComponentParameter(8, "Value", _isActive);
                item.AddComponentParameter(9, "ValueChanged",
                    EventCallback.Factory.Create<bool>(this, value => _isActive = value));
                item.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // The delete button is shown only for an existing account whose IsSystem is false. On
        // deletion it closes with the string "eliminado" instead of an account, so callers must
        // check the result type.
        if (Account is { IsSystem: false } account)
        {
            builder.OpenComponent<DeleteDialogButton>(0);
            builder.AddComponentParameter(1, "Kind", MasterKind.LedgerAccount);
            builder.AddComponentParameter(2, "Id", account.Id);
            builder.AddComponentParameter(3, "Name", "la cuenta " + account.Code + " " + account.Name);
            builder.AddComponentParameter(4, "OnDeleted",
                EventCallback.Factory.Create(this, () => MudDialog.Close(DialogResult.Ok("eliminado"))));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudButton>(5);
        builder.AddComponentParameter(6, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancelar")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(8);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        builder.AddComponentParameter(10, "Color", Color.Primary);
        // Whitespace counts as blank: a code of "  " makes IsNullOrWhiteSpace true and keeps the
        // button disabled, as does any click while _busy is set.
        builder.AddComponentParameter(11, "Disabled",
            _busy || string.IsNullOrWhiteSpace(_code) || string.IsNullOrWhiteSpace(_name));
        builder.AddComponentParameter(12, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Guardar")));
        builder.CloseComponent();
    }
}
