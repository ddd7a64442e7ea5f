/*
 * Shows treasury documents for a date range alongside liability balances, and lets the user
 * register or void documents through dialogs. LoadAsync is the one refresh path: it runs on
 * initialization and again after each successful save or void. API errors become error snackbars
 * instead of propagating.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pos;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Reports;

/// <summary>Tesorería: pago de obligaciones, consignación y retenciones que le practicaron.</summary>
[RequirePermission("treasury.manage")]
[Route("/contabilidad/tesoreria")]
public partial class TreasuryPage
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService Dialogs { get; set; } = null!;
    [Inject] private ITreasuryClient Treasury { get; set; } = null!;

    private IReadOnlyList<TreasuryDocumentDto> _docs = Array.Empty<TreasuryDocumentDto>();
    private IReadOnlyList<LiabilityBalanceDto> _balances = Array.Empty<LiabilityBalanceDto>();
    /// <summary>
    /// The default range is the last 30 days through today; a cleared picker sends null for that
    /// bound.
    /// </summary>
    private DateTime? _from = DateTime.Today.AddDays(-30);
    private DateTime? _to = DateTime.Today;
    private bool _loading = true;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            // If this call throws, the balance call below is skipped and the previous balances
            // stay on screen.
            _docs = await Treasury.GetTreasuryDocumentsAsync(
                _from is { } f ? DateOnly.FromDateTime(f) : null,
                _to is { } t ? DateOnly.FromDateTime(t) : null);
            _balances = await Treasury.GetLiabilityBalancesAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            // Resetting in finally clears the loading flag even when a call fails.
            _loading = false;
        }
    }

    /// <summary>
    /// The discard arm labels every other kind as a payment of obligations.
    /// </summary>
    private static string KindName(TreasuryKindDto kind) => kind switch
    {
        TreasuryKindDto.RetentionSuffered => "Retención que le practicaron",
        TreasuryKindDto.CardSettlement => "Consignación del datáfono",
        _ => "Pago de obligaciones",
    };

    private async Task OpenAsync(TreasuryKindDto kind, LiabilityBalanceDto? balance = null)
    {
        // The current balances and an optional preselected balance go to the dialog unchanged.
        var p = new DialogParameters<TreasuryDialog>
        {
            { x => x.Kind, kind },
            { x => x.Balances, _balances },
            { x => x.Selected, balance },
        };
        var result = await (await Dialogs.ShowAsync<TreasuryDialog>(
            KindName(kind), p, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true })).Result;
        // Only a non-canceled result carrying a TreasuryDocumentDto triggers the confirmation and
        // reload; any other outcome does nothing.
        if (result is { Canceled: false, Data: TreasuryDocumentDto saved })
        {
            Snackbar.Add($"{saved.Number} registrado por {PosState.Money(saved.Total)}.", Severity.Success);
            await LoadAsync();
        }
    }

    private async Task VoidAsync(TreasuryDocumentDto doc)
    {
        // Only cash documents get an explanatory message; other methods pass null.
        var p = new DialogParameters<ReasonDialog>
        {
            { x => x.Message, doc.Method == PayMethod.Cash
                ? "El efectivo vuelve al turno abierto de la caja de la que salió." : null },
        };
        var result = await (await Dialogs.ShowAsync<ReasonDialog>(
            $"Anular {doc.Number}", p, new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true })).Result;
        // Voiding proceeds only when the dialog returns a non-canceled string reason.
        if (result is not { Canceled: false, Data: string reason }) return;
        try
        {
            await Treasury.VoidTreasuryDocumentAsync(doc.Id, new VoidTreasuryRequest(reason));
            Snackbar.Add($"{doc.Number} anulado.", Severity.Success);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
    }
}
