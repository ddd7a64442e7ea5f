/*
 * Admin page that lists users and opens a dialog to create or edit one. OnInitializedAsync loads
 * the list only when the session holds users.manage. The list is fetched again after every
 * non-canceled dialog close, and after the deleted-users helper returns true, so the list is
 * refreshed from the server after each of those.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Admin;

[RequirePermission("users.manage")]
[Route("/admin/users")]
public partial class Users
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private IAdminClient Admin { get; set; } = default!;

    private IReadOnlyList<UserDto> _users = [];
    private bool _loading = true;

    protected override async Task OnInitializedAsync()
    {
        // Without the permission nothing is fetched, so _users stays empty and _loading keeps its
        // initial true.
        if (Session.Has("users.manage")) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        // On ApiException, _users keeps its previous value and the message appears as an error
        // snackbar; the finally clears _loading whether the call succeeded or failed.
        try { _users = await Admin.GetUsersAsync(); }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _loading = false; }
    }

    private async Task EditAsync(UserDto? user)
    {
        // A null user is passed to the dialog unchanged, and the title below then reads "Nuevo
        // usuario".
        var parameters = new DialogParameters<UserDialog> { { x => x.User, user } };
        var dialog = await Dialogs.ShowAsync<UserDialog>(user is null ? "Nuevo usuario" : "Editar usuario", parameters,
            new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });
        var result = await dialog.Result;
        if (result is { Canceled: false })
        {
            // When the dialog returns the string "eliminado", the success toast is skipped, while
            // any other non-canceled result shows it; the list reloads in both cases.
            if (result.Data is not string s || s != "eliminado")
                Snackbar.Add("Usuario guardado.", Severity.Success);
            await LoadAsync();
        }
    }

    private async Task ShowDeletedAsync()
    {
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.User, "Usuarios eliminados")) await LoadAsync();
    }
}
