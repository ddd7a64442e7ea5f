/*
 * Code-behind for a dialog that deletes one company, sending its code with the typed confirmation
 * and closing with Ok(true) on success, or showing the API error message and staying open.
 */
using MudBlazor;
using Lanverex.Contracts;
using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pages.Admin;

public partial class CompanyDeleteDialog : ComponentBase
{
    private string? _confirm, _error;
    private bool _busy;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter, EditorRequired] public CompanyAdminDto Company { get; set; } = default!;
    [Inject] private ICompanyClient Companies { get; set; } = default!;

    private async Task DeleteAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // A null confirmation is sent as an empty string, and surrounding spaces are trimmed
            // first.
            await Companies.DeleteCompanyAsync(Company.Code, _confirm?.Trim() ?? "");
            MudDialog.Close(DialogResult.Ok(true));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
