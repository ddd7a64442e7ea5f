using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Opens the supervisor dialog from anywhere and returns the authorization it produced.
/// </summary>
public sealed class SupervisorPrompt(IDialogService dialogs, ClientSession session)
{
    public bool Has(string permission) => session.Has(permission);

    /// <summary>
    /// Quietly passes when the cashier already holds the permission (supervisors are allowed to
    /// act on their own), otherwise opens the dialog and returns the token for the next request.
    /// </summary>
    public async Task<(bool Allowed, Guid? AuthorizationId)> EnsureAsync(
        string permission, string actionLabel, string? reason = null)
    {
        if (session.Has(permission))
        {
            // No authorization id here, because the cashier's own permission covers the request.
            return (true, null);
        }

        var token = await AskAsync(permission, actionLabel, reason);
        // A cancelled or closed dialog yields (false, null).
        return token is null ? (false, null) : (true, token.AuthorizationId);
    }

    public async Task<SupervisorAuthorizationDto?> AskAsync(
        string permission, string actionLabel, string? reason = null)
    {
        var parameters = new DialogParameters<SupervisorDialog>
        {
            { x => x.Permission, permission },
            { x => x.ActionLabel, actionLabel },
            { x => x.Reason, reason }
        };

        var reference = await dialogs.ShowAsync<SupervisorDialog>("Autorización de supervisor", parameters, new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraSmall, FullWidth = true, CloseButton = true
        });

        var result = await reference.Result;
        // Cancel, the close button, or data of another type all come back as null.
        return result is not null && !result.Canceled ? result.Data as SupervisorAuthorizationDto : null;
    }
}
