using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Voiding any document (invoice, quotation, credit note) — one consistent
/// path. It takes the reason, runs the supervisor's
/// authorization flow (the permission a PIN actually grants), sends the
/// register as context, and lets the caller refresh — the caller never touches
/// the payload's shape.
/// </summary>
public static class DocumentVoiding
{
    /// <summary>
    /// Voids a document. Returns the void result, or null when the operator
    /// cancelled or the server refused.
    /// </summary>
    public static async Task<DocumentVoidDto?> VoidAsync(
        IDialogService dialogs, SupervisorPrompt supervisor, IVoidClient voids,
        ISnackbar snackbar, TerminalRegister terminal,
        VoidKind kind, Guid id, string number, string permission)
    {
        // The dialog only collects the reason; nothing is voided until the supervisor step below
        // succeeds.
        var parameters = new DialogParameters<ReasonDialog>
        {
            { x => x.ActionText, "Anular" },
        };
        var dialog = await dialogs.ShowAsync<ReasonDialog>($"Anular {number}", parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var outcome = await dialog.Result;
        // A dismissed dialog, or one that returns anything other than a string, ends here with no
        // message and no server call.
        if (outcome is null || outcome.Canceled || outcome.Data is not string reason)
        {
            return null;
        }

        // A refused authorization also returns null without a message from this method.
        var (ok, authorization) = await supervisor.EnsureAsync(permission, $"Anular {number}", reason);
        if (!ok)
        {
            return null;
        }
        try
        {
            Guid? register = null;
            // A failed register lookup is not fatal: the request goes out with a null register.
            try { register = await terminal.ResolveAsync(); } catch (ApiException) { /* the server resolves it */ }

            var result = await voids.VoidDocumentAsync(
                new VoidDocumentRequest(kind, id, reason, authorization, register));
            // The success message shows the number the server returned.
            snackbar.Add($"{result.Number} anulado.", Severity.Success);
            return result;
        }
        catch (ApiException ex)
        {
            // Server refusals surface their message as a warning, and the caller sees null, the
            // same as a cancel.
            snackbar.Add(ex.Message, Severity.Warning);
            return null;
        }
    }
}
