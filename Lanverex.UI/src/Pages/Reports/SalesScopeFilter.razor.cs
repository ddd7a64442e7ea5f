using Microsoft.AspNetCore.Components;
using Lanverex.Contracts;

namespace Lanverex.UI.Pages.Reports;

/// <summary>
/// Filtro de ámbito (sucursal → caja → vendedor) de los informes. Carga las
/// opciones del cliente de informes y emite un <see cref="SalesScope"/>.
/// </summary>
public partial class SalesScopeFilter
{
    [Inject] private IBusinessReportsClient ReportsApi { get; set; } = default!;

    /// <summary>Mostrar el filtro por caja.</summary>
    [Parameter] public bool ShowRegister { get; set; } = true;
    [Parameter] public bool ShowSeller { get; set; } = true;

    [Parameter] public SalesScope Value { get; set; } = new(null, null, null);
    [Parameter] public EventCallback<SalesScope> ValueChanged { get; set; }

    private ReportFilterOptionsDto? _options;

    protected override async Task OnInitializedAsync()
    {
        // If loading fails, the options stay null, so the filter renders nothing and Notes yields
        // no lines. The Value is left as given.
        try { _options = await ReportsApi.GetReportFiltersAsync(); }
        catch (ApiException) { _options = null; }
    }

    /// <summary>Nombre de la sucursal por id (para las notas de filtro).</summary>
    public string? BranchName(Guid id) =>
        _options?.Branches.FirstOrDefault(b => b.Id == id)?.Name;

    /// <summary>Notas de los filtros aplicados (descripción del informe).</summary>
    public IEnumerable<string> Notes()
    {
        if (_options is null) yield break;
        if (Value.BranchId is Guid b)
            yield return "Sucursal: " + _options.Branches.FirstOrDefault(x => x.Id == b)?.Name;
        if (Value.RegisterId is Guid r)
            yield return "Caja: " + _options.Registers?.FirstOrDefault(x => x.Id == r)?.Name;
        if (Value.SellerId is Guid s)
            yield return "Vendedor: " + _options.Sellers?.FirstOrDefault(x => x.Id == s)?.Name;
    }

    // Las cajas cuelgan de las sucursales: al cambiar la sucursal se limpia la
    // caja (la de la sucursal anterior ya no aplica) y, con una sucursal elegida,
    // solo se listan sus cajas y las que no indican sucursal.
    private IReadOnlyList<NamedOption> Registers
    {
        get
        {
            var all = _options?.Registers ?? Array.Empty<NamedOption>();
            if (Value.BranchId is not Guid b) return all;
            var branch = _options!.Branches.FirstOrDefault(x => x.Id == b);
            // Registers are matched to the branch by name through Detail, not by id. A branch id
            // missing from the options shows every register.
            return branch is null ? all : all.Where(r => r.Detail == null || r.Detail == branch.Name).ToList();
        }
    }

    /// <summary>
    /// A branch change always clears the register, since one from the old branch may no longer be
    /// listed. The seller is kept.
    /// </summary>
    private Task BranchChangedAsync(Guid? branch) =>
        ValueChanged.InvokeAsync(Value with { BranchId = branch, RegisterId = null });

    private Task RegisterChangedAsync(Guid? register) =>
        ValueChanged.InvokeAsync(Value with { RegisterId = register });

    private Task SellerChangedAsync(Guid? seller) =>
        ValueChanged.InvokeAsync(Value with { SellerId = seller });
}
