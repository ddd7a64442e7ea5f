using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;
using Lanverex.UI.Pages.Catalog;
using Lanverex.UI.Shared;

namespace Lanverex.UI.Pages.Customers;

[RequirePermission("customers.manage")]
[Route("/clientes")]
public partial class CustomersPage
{
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ClientSession Session { get; set; } = default!;
    [Inject] private ICustomerClient CustomerApi { get; set; } = default!;

    // Para mostrar el tipo de documento con nuestra sigla (NIT, CC, CE, PA…) en vez de
    // el código numérico de la normativa que trae el DTO. El control es compartido
    // (ContactInput); delega en su mapa y, si no tiene sigla, usa las de aquí.
    public static string DocLabel(CustomerDocType t)
    {
        // The shared control's abbreviation takes precedence; an unmapped type falls back to its
        // enum name.
        var c = ContactInput.CountryShort(t);
        return c ?? t switch
        {
            CustomerDocType.CedulaCiudadania => "CC",
            CustomerDocType.Nit => "NIT",
            CustomerDocType.CedulaExtranjeria => "CE",
            CustomerDocType.Pasaporte => "PA",
            CustomerDocType.TarjetaIdentidad => "TI",
            _ => t.ToString(),
        };
    }

    private MudDataGrid<CustomerDto>? _grid;
    private string? _search;

    private async Task<GridData<CustomerDto>> LoadAsync(GridState<CustomerDto> state, CancellationToken ct)
    {
        try
        {
            // The grid's page index is zero-based, so the offset is Page × PageSize: page 2 at 25
            // rows per page skips 50 customers.
            var page = await CustomerApi.GetCustomersAsync(_search, state.Page * state.PageSize, state.PageSize, ct);
            return new GridData<CustomerDto> { Items = page.Items, TotalItems = page.Total };
        }
        catch (ApiException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
            // On an API error the message is shown and an empty page is returned, so the grid
            // renders no rows instead of failing the load.
            return new GridData<CustomerDto> { Items = [], TotalItems = 0 };
        }
    }

    /// <summary>
    /// Before the first render the grid reference is null, so there is nothing to reload.
    /// </summary>
    private Task ReloadAsync() => _grid?.ReloadServerData() ?? Task.CompletedTask;

    // Importa clientes desde un archivo.
    private async Task ImportAsync()
    {
        var dg = await Dialogs.ShowAsync<ImportDialog>("Importar clientes", new DialogParameters<ImportDialog>
        {
            { x => x.ForCustomers, true },
        }, new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dg.Result;
        if (result is not null && !result.Canceled) await ReloadAsync();
    }

    // Consulta de compras del cliente.
    private Task HistoryAsync(CustomerDto c) => Dialogs.ShowAsync<CustomerHistoryDialog>(c.Name,
        new DialogParameters<CustomerHistoryDialog> { { x => x.CustomerId, c.Id } },
        new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true });

    /// <summary>
    /// Habeas data: suprime los datos de contacto del cliente a su pedido y lo deja inactivo. El
    /// nombre y el documento se conservan porque sus ventas y facturas los llevan.
    /// </summary>
    private async Task SuppressAsync(CustomerDto c)
    {
        var ok = await ConfirmDialogs.ConfirmAsync(Dialogs, "Borrar datos personales",
            "Se borran el correo, el teléfono, la dirección y la autorización de tratamiento de datos de " + c.Name +
            ", que queda inactivo. Su nombre y documento se conservan en sus ventas y facturas. No se puede deshacer. ¿Continuar?",
            "Borrar datos");
        if (ok != true) return;
        try
        {
            await CustomerApi.SuppressCustomerAsync(c.Id);
            Snackbar.Add("Datos personales suprimidos.", Severity.Success);
            await ReloadAsync();
        }
        catch (ApiException ex) { Snackbar.Add(ex.Message, Severity.Error); }
    }

    private async Task EditAsync(CustomerDto? c)
    {
        // Row clicks also land here, not just the hidden edit button, so this guard is what keeps
        // the final consumer read-only. A null customer means a new one.
        if (c?.IsFinalConsumer == true)
        {
            Snackbar.Add("El consumidor final no se modifica.", Severity.Info);
            return;
        }
        var dg = await Dialogs.ShowAsync<CustomerDialog>(c is null ? "Nuevo cliente" : c.Name,
            new DialogParameters<CustomerDialog> { { x => x.Customer, c } },
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true });
        var result = await dg.Result;
        // A null or cancelled dialog result leaves the list as is; only a confirmed save reloads
        // it.
        if (result is not null && !result.Canceled) await ReloadAsync();
    }

    // Muestra los clientes eliminados; si hubo cambios, recarga la lista.
    private async Task ShowDeletedAsync()
    {
        if (await MasterDeletion.ShowDeletedAsync(Dialogs, MasterKind.Customer, "Clientes eliminados"))
            await ReloadAsync();
    }
}
