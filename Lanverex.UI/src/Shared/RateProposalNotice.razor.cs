using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Las tasas que llegaron nuevas esperan el visto bueno: quien tiene permiso
/// sobre las tasas las aplica o las ignora.
/// </summary>
public partial class RateProposalNotice
{
    [Inject] private MudBlazor.ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ClientSession Session { get; set; } = null!;
    [Inject] private ICurrenciesClient Currencies { get; set; } = null!;

    /// <summary>Tasas a mostrar. Si se omite, el componente las busca.</summary>
    [Parameter] public IReadOnlyList<RateProposalDto>? Proposals { get; set; }

    /// <summary>Se avisa cuando alguien las resuelve, para que el contenedor recargue.</summary>
    [Parameter] public EventCallback<CurrenciesOverviewDto> OnResolved { get; set; }

    private IReadOnlyList<RateProposalDto>? _loaded;
    private bool _busy;

    /// <summary>
    /// Proposals passed in by the container take precedence over the component's own copy. With
    /// neither, nothing is shown.
    /// </summary>
    private IReadOnlyList<RateProposalDto> Shown => Proposals ?? _loaded ?? [];

    protected override async Task OnInitializedAsync()
    {
        // Nothing is fetched when the container supplies the list or the user cannot see it, since
        // the markup hides everything without the permission.
        if (Proposals is not null || !Session.Has("rates.edit")) { return; }

        try { _loaded = (await Currencies.GetCurrenciesAsync()).Proposals; }
        catch (ApiException) { _loaded = null; }
    }

    private async Task ResolveAsync(RateProposalDto proposal, bool apply)
    {
        // One flag disables the buttons on every alert, so only one proposal is resolved at a
        // time.
        _busy = true;
        try
        {
            var overview = await Currencies.ResolveRateProposalAsync(proposal.Id, apply);
            // When Proposals is set, Shown keeps using it, so the container has to reload it
            // through OnResolved.
            _loaded = overview.Proposals;
            Snackbar.Add(apply ? $"Tasa {proposal.RateTypeName} aplicada."
                               : $"Tasa {proposal.RateTypeName} ignorada.",
                         apply ? Severity.Success : Severity.Info);
            await OnResolved.InvokeAsync(overview);
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Shows at least two and up to eight decimals. With comma grouping, 1234.5 gives "1,234.50"
    /// and 0.12345678 stays as it is.
    /// </summary>
    private static string Rate(decimal value) =>
        value.ToString("#,0.00######", CountryFormat.Culture);
}
