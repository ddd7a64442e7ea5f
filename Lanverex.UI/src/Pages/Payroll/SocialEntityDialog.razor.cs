/*
 * Creates or edits one social security entity in a dialog. Without an Entity the fields keep their
 * defaults; otherwise they start from its values. Saving sends the fields as a request and closes
 * the dialog with the result, or keeps it open and shows the ApiException message.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Payroll;

/// <summary>EPS, fondo de pensiones, ARL o caja de compensación.</summary>
public partial class SocialEntityDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private IPayrollClient Payroll { get; set; } = null!;
    [Parameter] public SocialSecurityEntityDto? Entity { get; set; }

    private SocialEntityKind _kind = SocialEntityKind.Eps;
    private string _name = "";
    private string? _nit, _code;
    private bool _active = true;
    private string? _error;
    private bool _busy;

    protected override void OnInitialized()
    {
        var entity = Entity;
        if (entity is null) return;
        _kind = entity.Kind;
        _name = entity.Name;
        _nit = entity.Nit;
        _code = entity.PilaCode;
        _active = entity.IsActive;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // Entity?.Id is null when no entity was passed in, so a new entity is saved without an
            // Id and an existing one with its own.
            var saved = await Payroll.SaveSocialSecurityEntityAsync(
                Entity?.Id, new SaveSocialSecurityEntityRequest(_kind, _name, _nit, _code, _active));
            MudDialog!.Close(DialogResult.Ok(saved));
        }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _busy = false; }
    }
}
