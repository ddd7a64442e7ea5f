/*
 * Lists the label scales and opens LabelScaleDialog to add or edit one. It also sends prices to
 * one scale or to all of them, and shows the rejected products of a chosen scale. Saving a scale
 * or sending prices reloads the list through LoadAsync.
 */
using Lanverex.Contracts;
using Microsoft.AspNetCore.Components;
using MudBlazor;
namespace Lanverex.UI.Pages.Admin;

/// <summary>
/// Las balanzas etiquetadoras (<see cref="ILabelScaleClient"/>): agregar o cambiar una en <see cref="LabelScaleDialog"/>,
/// mandarles los precios y ver los productos que rechazaron.
/// </summary>
public partial class LabelScalesCard
{
    [Inject] private ILabelScaleClient Scales { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private IReadOnlyList<LabelScaleDto> _scales = [];
    private IReadOnlyList<LabelScaleRejectedDto> _rejected = [];
    /// <summary>
    /// _rejectedOf names the scale whose rejections are held in _rejected.
    /// </summary>
    private string? _rejectedOf, _error;
    private bool _loading = true, _busy;

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try { _scales = await Scales.GetLabelScalesAsync(); }
        catch (ApiException ex) { _error = ex.Message; }
        finally { _loading = false; }
    }

    private async Task EditAsync(LabelScaleDto? scale)
    {
        var dialog = await Dialogs.ShowAsync<LabelScaleDialog>(scale?.Name ?? "Nueva balanza etiquetadora",
            new DialogParameters<LabelScaleDialog> { { x => x.Scale, scale } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        // Reloads only when the dialog was saved, not cancelled.
        if ((await dialog.Result) is { Canceled: false }) await LoadAsync();
    }

    /// <summary>Sin balanza, a todas las activas; <paramref name="all"/> manda otra vez todos los productos.</summary>
    private async Task SendAsync(Guid? scaleId, bool all)
    {
        _busy = true;
        try
        {
            var result = await Scales.SendToLabelScaleAsync(scaleId, all);
            // Joins the message and any details with spaces into one line. For example, message
            // "OK." with details ["x", "y"] gives "OK. x y", and a null Details adds nothing.
            // Failures from sending show as warnings here, not in _error.
            Snackbar.Add(string.Join(" ", [result.Message, .. result.Details ?? []]), result.Ok ? Severity.Success : Severity.Warning);
            // Reloads after every send that returned, whether Ok or not.
            await LoadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Warning); }
        finally { _busy = false; }
    }

    private async Task RejectedAsync(LabelScaleDto scale)
    {
        try
        {
            // _rejectedOf is set only after the fetch succeeds, so a failure leaves the earlier
            // list and its name matched.
            _rejected = await Scales.GetLabelScaleRejectedAsync(scale.Id);
            _rejectedOf = scale.Name;
        }
        catch (ApiException ex) { _error = ex.Message; }
    }
}
