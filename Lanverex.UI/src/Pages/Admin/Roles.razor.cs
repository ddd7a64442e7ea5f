/*
 * Lists roles and opens a dialog to create or edit one, reloading the list whenever the dialog
 * closes without cancelling. Permissions load once at start and go to each dialog; API errors
 * become error snackbars.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Shared;
namespace Lanverex.UI.Pages.Admin;

[RequirePermission("roles.manage")]
public partial class Roles
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private IAdminClient Admin { get; set; } = null!;

    private IReadOnlyList<RoleDto> _roles = [];
    private IReadOnlyList<PermissionDto> _permissions = [];

    protected override async Task OnInitializedAsync()
    {
        // Without the permission nothing is fetched, so both lists stay empty.
        if (!Session.Has("roles.manage")) return;
        try
        {
            // Permissions load first; if that call throws, roles are not fetched.
            _permissions = await Admin.GetPermissionsAsync();
            _roles = await Admin.GetRolesAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task ReloadAsync()
    {
        try { _roles = await Admin.GetRolesAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task EditAsync(RoleDto? role)
    {
        // A null role opens the dialog empty for a new role; the outer await opens it, the inner
        // waits until it closes.
        DialogResult? result = await (await Dialogs.ShowAsync<RoleDialog>(role is null ? "Nuevo rol" : role.Name,
            new DialogParameters<RoleDialog>
            {
                { x => x.Role, role },
                { x => x.Permissions, _permissions },
            },
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true })).Result;
        if (result is null || result.Canceled) return;
        await ReloadAsync();
        // Roles reload after every non-cancelled close; only the success message depends on the
        // returned data.
        if (result.Data is not "eliminado") Snackbar.Add("Rol guardado.", Severity.Success);
    }
}
