using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// The one path every "eliminar" of a master goes through — clients, suppliers,
/// products, users. A caller never builds the payload by hand, and never reports a
/// deletion it did not see succeed.
/// </summary>
public static class MasterDeletion
{
    /// <summary>Archives or removes one record. Returns whether the caller
    /// should refresh — a cancelled dialog and a refused request both return
    /// false and leave the screen as it was.</summary>
    public static async Task<bool> DeleteAsync(IDialogService dialogs, ISnackbar snackbar, MasterKind kind, Guid id, string title)
    {
        // The dialog itself carries out the deletion. This method only reads what it returned.
        var parameters = new DialogParameters<DeleteRecordDialog>
        {
            { x => x.Kind, kind },
            { x => x.Id, id },
        };
        var dialog = await dialogs.ShowAsync<DeleteRecordDialog>($"Eliminar {title}", parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });
        var result = await dialog.Result;
        // Success requires a DeletionResultDto from the dialog. Any other data, or a cancel,
        // returns false with no message.
        if (result is null || result.Canceled || result.Data is not DeletionResultDto outcome)
        {
            return false;
        }

        // The message comes from the result, so archive and removal can be worded differently.
        snackbar.Add(outcome.Message, Severity.Success);
        return true;
    }

    /// <summary>The archived records, for putting back. Returns
    /// whether anything changed, so the caller knows to refresh its list.</summary>
    public static async Task<bool> ShowDeletedAsync(IDialogService dialogs, MasterKind kind, string title)
    {
        var parameters = new DialogParameters<DeletedRecordsDialog>
        {
            { x => x.Kind, kind },
        };
        var dialog = await dialogs.ShowAsync<DeletedRecordsDialog>(title, parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraLarge, FullWidth = true });
        var result = await dialog.Result;
        // Only a dialog that closes with exactly true means something was restored. Any other data
        // counts as no change.
        return result is { Canceled: false, Data: true };
    }
}
