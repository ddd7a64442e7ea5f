/*
 * Code-behind for a dialog that creates a company when no Company parameter is given, or edits the
 * given one. SaveAsync chooses create or update from that parameter and closes the dialog with the
 * saved result, or shows the API error message and stays open.
 */
using MudBlazor;
using Lanverex.Contracts;
using Microsoft.AspNetCore.Components;

namespace Lanverex.UI.Pages.Admin;

public partial class CompanyDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public CompanyAdminDto? Company { get; set; }
    [Inject] private ICompanyClient Companies { get; set; } = default!;

    private string? _code, _name, _error;

    private bool _copy, _scales;
    private bool _busy;

    public const string DeleteResult = "eliminar";

    protected override void OnInitialized()
    {
        // In edit mode the fields start from the existing company, and the code is left unset
        // because updates address the company by Company.Code.
        if (Company is null) return;
        _name = Company.Name;
        _scales = Company.Scales;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // New codes are trimmed and lowercased, so " Acme " becomes "acme"; _copy is sent only
            // on create and _scales only on update.
            var saved = Company is null
                ? await Companies.CreateCompanyAsync(new((_code ?? "").Trim().ToLowerInvariant(), _name ?? "", _copy))
                : await Companies.UpdateCompanyAsync(Company.Code, new(_name ?? "", _scales));
            MudDialog.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
