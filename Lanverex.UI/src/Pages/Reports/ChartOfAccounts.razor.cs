/*
 * Shows the ledger chart of accounts as a filterable grid and opens an edit dialog for single
 * accounts. Accounts are fetched into _items when the component initializes. Filtered applies the
 * posting-only switch and the search text each time the grid enumerates it, so the toolbar
 * controls only set a field and let the re-render refilter. Creating, editing and deleting all end
 * by calling LoadAsync again, which replaces the whole list rather than patching it. The render
 * tree is built by hand, and each call site keeps a fixed sequence number that Blazor's diffing
 * uses to match nodes between renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

[RequirePermission("reports.view")]
[Route("/reportes/plan-de-cuentas")]
public class ChartOfAccounts : ComponentBase
{
    /// <summary>
    /// SVG path markup passed to MudBlazor as the create button's StartIcon; the constant below
    /// goes to the search field's AdornmentIcon.
    /// </summary>
    private const string AddIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M18 13h-5v5c0 .55-.45 1-1 1s-1-.45-1-1v-5H6c-.55 0-1-.45-1-1s.45-1 1-1h5V6c0-.55.45-1 1-1s1 .45 1 1v5h5c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";
    private const string SearchIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M15.5 14h-.79l-.28-.27c1.2-1.4 1.82-3.31 1.48-5.34-.47-2.78-2.79-5-5.59-5.34-4.23-.52-7.790 3.04-7.27 7.27.34 2.8 2.56 5.12 5.34 5.59 2.03.34 3.940-.28 5.34-1.48l.27.28v.79l4.25 4.25c.41.41 1.08.41 1.49 0 .41-.41.41-1.08 0-1.49L15.5 14zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z\"/>";

    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private ILedgerClient Ledger { get; set; } = default!;

    /// <summary>
    /// Starts as an empty array, not null, so Filtered can enumerate before the first load
    /// completes; _loading starts true so the grid shows its skeleton rows meanwhile.
    /// </summary>
    private IReadOnlyList<LedgerAccountDto> _items = Array.Empty<LedgerAccountDto>();
    private bool _loading = true;
    private string? _search;
    private bool _onlyPosting;

    /// <summary>
    /// Both filters must pass, and the search is trimmed first: with " 11 " typed, a code "1105"
    /// matches by prefix, and a name matches if it contains "11" in any letter case; blank search
    /// keeps every row.
    /// </summary>
    private IEnumerable<LedgerAccountDto> Filtered => _items
        .Where(a => !_onlyPosting || a.AllowsPosting)
        .Where(a => string.IsNullOrWhiteSpace(_search)
            || a.Code.StartsWith(_search!.Trim())
            || a.Name.Contains(_search!.Trim(), StringComparison.OrdinalIgnoreCase));

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Set again on every reload, so after a save or delete the grid goes back to its loading
        // content until the new list arrives.
        _loading = true;
        try
        {
            _items = await Ledger.GetLedgerAccountsAsync();
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught: the previous list stays on screen and the message shows
            // as an error snackbar; any other exception propagates.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Runs on success and on failure, so the grid never stays stuck in the loading state.
            _loading = false;
        }
    }

    private async Task EditAsync(LedgerAccountDto? account)
    {
        // Row clicks and the edit buttons reach this method for every user, so this check alone
        // keeps users without settings.manage out of the dialog; for them the click does nothing.
        if (!Session.Has("settings.manage"))
        {
            return;
        }

        // A null Account makes this a create, and the title follows the same split: null gives
        // "Nueva cuenta", an account coded 1105 gives its code then its name.
        var parameters = new DialogParameters<LedgerAccountDialog> { { x => x.Account, account } };
        var dialog = await Dialogs.ShowAsync<LedgerAccountDialog>(
            account is null ? "Nueva cuenta" : $"{account.Code} {account.Name}",
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // Reloads only when the dialog returned a result that was not canceled; dismissing it
        // leaves the grid as it is.
        if (result is not null && !result.Canceled)
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Left padding in pixels for the code column by account level: 1→0, 2→12, 4→24, 6→36, and any
    /// other level, such as 8, gets 48.
    /// </summary>
    private static int Indent(int level) => level switch { 1 => 0, 2 => 12, 4 => 24, 6 => 36, _ => 48 };

    /// <summary>
    /// Uses the same level steps as Indent, with any unlisted level falling to Auxiliar, so the two
    /// switches have to be changed together.
    /// </summary>
    private static string LevelName(int level) => level switch
    {
        1 => "Clase",
        2 => "Grupo",
        4 => "Cuenta",
        6 => "Subcuenta",
        _ => "Auxiliar",
    };

    /// <summary>
    /// Sequence numbers are constants per call site, not counters; changing or reusing them across
    /// different call sites would break how Blazor matches nodes between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BrandHead>(0);
        builder.AddComponentParameter(1, "Title", "Plan de cuentas");
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Plan de cuentas");
        builder.AddComponentParameter(5, "Subtitle", "PUC para comerciantes, con las auxiliares del negocio.");
        builder.AddComponentParameter(6, "Permission", "reports.view");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(header =>
        {
            // Evaluated on each render, so the create button appears only for users holding
            // settings.manage, which matches the guard in EditAsync.
            if (Session.Has("settings.manage"))
            {
                header.OpenComponent<MudButton>(8);
                header.AddComponentParameter(9, "Variant", Variant.Filled);
                header.AddComponentParameter(10, "Color", Color.Primary);
                header.AddComponentParameter(11, "StartIcon", AddIcon);
                header.AddComponentParameter(12, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => EditAsync(null)));
                header.AddComponentParameter(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, "Nueva cuenta")));
                header.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "nx-toolbar");

        builder.OpenComponent<MudTextField<string>>(18);
        builder.AddComponentParameter(19, "Placeholder", "Buscar por código o nombre");
        builder.AddComponentParameter(20, "Adornment", Adornment.Start);
        builder.AddComponentParameter(21, "AdornmentIcon", SearchIcon);
        // Immediate makes ValueChanged fire on every keystroke instead of on blur, so the grid
        // refilters while the user types.
        builder.AddComponentParameter(22, "Immediate", true);
        builder.AddComponentParameter(23, "Variant", Variant.Outlined);
        builder.AddComponentParameter(24, "Margin", Margin.Dense);
        builder.AddComponentParameter(25, "Clearable", true);
        builder.AddComponentParameter(26, "Class", "grow nx-search");
        builder.AddComponentParameter(27, "Value", _search);
        // Creating the callback with this as receiver makes the component re-render after _search
        // is set, and that render re-runs Filtered.
        builder.AddComponentParameter(28, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _search = value));
        builder.CloseComponent();

        builder.OpenComponent<MudSwitch<bool>>(30);
        builder.AddComponentParameter(31, "Color", Color.Primary);
        builder.AddComponentParameter(32, "Label", "Solo cuentas de movimiento");
        builder.AddComponentParameter(33, "Value", _onlyPosting);
        builder.AddComponentParameter(34, "ValueChanged",
            EventCallback.Factory.Create<bool>(this, value => _onlyPosting = value));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenComponent<MudDataGrid<LedgerAccountDto>>(36);
        // Receives the lazy Filtered query rather than a list, so it reflects whatever _search and
        // _onlyPosting hold when it is enumerated.
        builder.AddComponentParameter(37, "Items", Filtered);
        builder.AddComponentParameter(38, "Loading", _loading);
        builder.AddComponentParameter(39, "Dense", true);
        builder.AddComponentParameter(40, "Hover", true);
        builder.AddComponentParameter(41, "Elevation", 0);
        builder.AddComponentParameter(42, "Class", "nx-grid");
        // Clicking anywhere on a row opens that account in EditAsync, subject to the same
        // permission check as the buttons.
        builder.AddComponentParameter(43, "RowClick",
            EventCallback.Factory.Create<DataGridRowClickEventArgs<LedgerAccountDto>>(this, e => EditAsync(e.Item)));
        builder.AddComponentParameter(44, "RowStyle", "cursor:pointer");
        builder.AddComponentParameter(45, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<TemplateColumn<LedgerAccountDto>>(46);
            columns.AddComponentParameter(47, "Title", "Código");
            columns.AddComponentParameter(48, "CellTemplate", (RenderFragment<CellContext<LedgerAccountDto>>)(context => cell =>
            {
                cell.OpenElement(49, "span");
                // Indentation and weight show the hierarchy: a level-4 account that does not allow
                // posting renders at 24px padding with weight 600, while posting accounts use
                // weight 400.
                cell.AddAttribute(50, "style",
                    $"padding-left:{Indent(context.Item.Level)}px; font-weight:{(context.Item.AllowsPosting ? 400 : 600)}");
                cell.AddContent(51, context.Item.Code);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<LedgerAccountDto>>(53);
            columns.AddComponentParameter(54, "Title", "Nombre");
            columns.AddComponentParameter(55, "CellTemplate", (RenderFragment<CellContext<LedgerAccountDto>>)(context => cell =>
            {
                cell.OpenElement(56, "span");
                cell.AddAttribute(57, "style", $"font-weight:{(context.Item.AllowsPosting ? 400 : 600)}");
                cell.AddContent(58, context.Item.Name);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<LedgerAccountDto>>(60);
            columns.AddComponentParameter(61, "Title", "Nivel");
            columns.AddComponentParameter(62, "CellTemplate", (RenderFragment<CellContext<LedgerAccountDto>>)(context => cell =>
            {
                cell.AddContent(63, LevelName(context.Item.Level));
            }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<LedgerAccountDto>>(65);
            columns.AddComponentParameter(66, "Title", "Naturaleza");
            columns.AddComponentParameter(67, "CellTemplate", (RenderFragment<CellContext<LedgerAccountDto>>)(context => cell =>
            {
                // Any nature other than Debit is shown as Crédito.
                cell.AddContent(68, context.Item.Nature == AccountNatureType.Debit ? "Débito" : "Crédito");
            }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<LedgerAccountDto>>(70);
            columns.AddComponentParameter(71, "Title", "Tercero");
            columns.AddComponentParameter(72, "CellTemplate", (RenderFragment<CellContext<LedgerAccountDto>>)(context => cell =>
            {
                // Accounts that do not require a third party get an empty cell.
                cell.AddContent(73, context.Item.RequiresThirdParty ? "Pide tercero" : "");
            }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<LedgerAccountDto>>(75);
            columns.AddComponentParameter(76, "Title", "Estado");
            columns.AddComponentParameter(77, "CellTemplate", (RenderFragment<CellContext<LedgerAccountDto>>)(context => cell =>
            {
                // Active accounts leave this cell empty; only inactive ones get the chip.
                if (!context.Item.IsActive)
                {
                    cell.OpenComponent<MudChip<string>>(78);
                    cell.AddComponentParameter(79, "Size", (Size?)Size.Small);
                    cell.AddComponentParameter(80, "Variant", (Variant?)Variant.Text);
                    cell.AddComponentParameter(81, "ChildContent", (RenderFragment)(chip => chip.AddContent(82, "Inactiva")));
                    cell.CloseComponent();
                }
            }));
            columns.CloseComponent();

            columns.OpenComponent<TemplateColumn<LedgerAccountDto>>(84);
            columns.AddComponentParameter(85, "CellStyle", "text-align:right; width:96px; white-space:nowrap");
            columns.AddComponentParameter(86, "CellTemplate", (RenderFragment<CellContext<LedgerAccountDto>>)(context => cell =>
            {
                cell.OpenComponent<EditRowButton>(87);
                cell.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create(this, () => EditAsync(context.Item)));
                cell.CloseComponent();
                // System accounts get only the edit button; the delete button is rendered only for
                // the other accounts.
                if (!context.Item.IsSystem)
                {
                    cell.OpenComponent<DeleteRowButton>(89);
                    cell.AddComponentParameter(90, "Kind", MasterKind.LedgerAccount);
                    cell.AddComponentParameter(91, "Id", context.Item.Id);
                    cell.AddComponentParameter(92, "Name", "la cuenta " + context.Item.Code + " " + context.Item.Name);
                    // After a successful delete, the whole list is fetched again from the server.
                    cell.AddComponentParameter(93, "OnDeleted", EventCallback.Factory.Create(this, LoadAsync));
                    cell.CloseComponent();
                }
            }));
            columns.CloseComponent();
        }));
        builder.AddComponentParameter(94, "LoadingContent", (RenderFragment)(loading =>
        {
            // Six placeholder rows; reusing the same sequence numbers inside the loop is fine
            // because every iteration emits an identical structure.
            for (var i = 0; i < 6; i++)
            {
                loading.OpenComponent<MudSkeleton>(95);
                loading.AddComponentParameter(96, "Height", "36px");
                loading.AddComponentParameter(97, "Class", "mx-4");
                loading.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }
}
