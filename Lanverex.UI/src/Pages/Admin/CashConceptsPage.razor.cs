/*
 * Loads every cash concept into a list and opens CashConceptDialog to create one (null concept) or
 * edit one. The whole list is reloaded whenever the dialog closes without being canceled.
 */
using Lanverex.Contracts;
using Lanverex.UI.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Lanverex.UI.Pages.Admin;

/// <summary>Los conceptos de las entradas y salidas de efectivo; cada uno se edita en <see cref="CashConceptDialog"/>.</summary>
[RequirePermission("settings.manage")]
[Route("/admin/conceptos-caja")]
public partial class CashConceptsPage
{
    [Inject] private ICashConceptsClient Concepts { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;

    private IReadOnlyList<CashConceptDto> _items = [];
    private bool _loading = true;
    private string? _error;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        // Set before each fetch, reloads included. On ApiException the previous _items stay and
        // the message goes to _error; finally always clears the flag.
        _loading = true;
        try { _items = await Concepts.GetAllCashConceptsAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task EditAsync(CashConceptDto? concept)
    {
        var dialog = await Dialogs.ShowAsync<CashConceptDialog>(concept?.Name ?? "Nuevo concepto de caja",
            new DialogParameters<CashConceptDialog> { { x => x.Concept, concept } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Canceling keeps the current list; any other close fetches everything again instead of
        // patching the edited row.
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }
}
