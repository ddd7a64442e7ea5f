using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Lanverex.Contracts;

namespace Lanverex.UI.Shared;

/// <summary>
/// Cambiar de EMPRESA. Tres pasos, en este orden:
///
/// 1) Empresas de ESTE equipo — las arranca desde aquí, sin pedir más datos. El listado sale de la
///    instalación junto a este login (<see cref="ICompanyClient"/>); se lista siempre, haya o no otras
///    guardadas, porque el local es de una sola empresa y es donde se pasa de una a otra normalmente.
///    Una detenida aparece deshabilitada en el listado. El listado carga al abrir el diálogo.
/// 2) Otros servidores guardados — los que ya se conectaron a mano en OTRAS máquinas o en OTROS clientes.
///    Es la única forma de llegar a uno que no se encuentra en esta red: el descubrimiento busca en la
///    red local, y los que están detrás de internet jamás aparecen en él.
/// 3) Agregar otro servidor — conectar uno que no conoce aún, para que quede guardado en el paso 2.
///
/// El diálogo lleva los botones cableados (no el <see cref="ConfirmDialog"/>, que sirve para un sí/no)
/// porque aquí la acción del servidor NO cierra el diálogo de golpe como un Aceptar: conectar puede tardar
/// o fallar, y entonces hay que quedarse para reintentar.
/// </summary>
public partial class SwitchCompanyDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    private IReadOnlyList<CompanyEntryDto> _companies = Array.Empty<CompanyEntryDto>();
    private List<SavedServer> _saved = new();

    // Arranca cargando: así el diálogo no se abre vacío mientras se averigua.
    private bool _loading = true;
    private bool _busy;
    private string? _error;

    // La dirección con la que ESTA instalación llega ahora al servidor: la conexión guardada, o — si no hay
    // ninguna — la propia dirección desde la que se cargó. Es con la que se compara, para no volver a sugerir
    // la empresa en la que ya se está.
    private Uri Current => Endpoint.BaseAddress ?? new Uri(Nav.BaseUri);

    protected override async Task OnInitializedAsync()
    {
        try
        {
            _companies = await Companies.GetCompaniesAsync();
        }
        catch (ApiException)
        {
            // If the company list can't be loaded, the section is simply hidden instead of an
            // error being shown.
            _companies = Array.Empty<CompanyEntryDto>();
        }
        finally
        {
            _loading = false;
        }

        // This runs even when the company list failed to load, so saved servers still show.
        LoadSaved();
    }

    /// <summary>
    /// Los servidores guardados, sin la conexión actual ni los que ya salen como empresa de este equipo.
    /// </summary>
    private void LoadSaved()
    {
        // Cada empresa de aquí YA tiene su fila en el listado de arriba, y tener que pasar la dirección a
        // mano para lograr exactamente lo que arriba es un botón era la oferta más torpe del diálogo.
        // Los dos salen del mismo origen y pueden quedar escritos distintos (diferente mayúscula o
        // cortado el 443 del https), por eso se compara como Uri. Así cualquier guardada extra que no
        // fuese de aquí sí se conserva, sin mostrar la misma dos veces.
        List<Uri> companyAddresses = _companies.Select(c => AddressOf(c)).ToList();

        // This must run after the company list is set, because it hides any saved server that
        // matches the current connection or one of those company rows.
        _saved = Endpoint.SavedServers
                         .Where(s => !Same(s.Address, Current) && !companyAddresses.Any(a => Same(a, s.Address)))
                         .ToList();
    }

    /// <summary>
    /// La dirección de esta instalación cambiando solo el puerto, hacia la raíz.
    /// </summary>
    private Uri AddressOf(CompanyEntryDto company) =>
        new UriBuilder(Current) { Port = company.Port, Path = "/" }.Uri;

    private static bool Same(Uri a, Uri b) =>
        Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    private async Task PickCompanyAsync(CompanyEntryDto company)
    {
        // Picking the company already in use only closes the dialog, without probing or
        // reconnecting.
        if (company.Current) { MudDialog.Cancel(); return; }

        Uri address = AddressOf(company);

        // On this path the pending-sales warning and the probe are skipped, and the browser just
        // reloads at the other port.
        if (!Endpoint.IsConfigurable)
        {
            // Desde el navegador basta con navegar a la otra dirección: es lo que la URL y favoritos ya
            // hacen.
            Nav.NavigateTo(new Uri(address, "login").ToString(), forceLoad: true);
            return;
        }

        await SwitchToAsync(address);
    }

    /// <summary>
    /// Carga en vivo contra otra instalación: se comprueba que responda, se aplica la conexión y se
    /// vuelve a la página de entrada.
    ///
    /// Se avisa antes si este equipo tiene ventas sin conexión que aún no han subido.
    /// </summary>
    private async Task SwitchToAsync(Uri address)
    {
        _error = null;

        int pending = (await Offline.PendingAsync()).Count;
        if (pending > 0)
        {
            bool? confirmed = await ConfirmDialogs.ConfirmAsync(
                Dialogs,
                "Ventas sin subir",
                $"Este equipo tiene {pending} venta(s) sin conexión que no han subido a {Connection.CurrentName}. " +
                "Quedan guardadas y marcadas para subirlas cuando vuelva a esa empresa desde Configuración. " +
                "¿Cambiar de todos modos?",
                "Cambiar", null, "Cancelar");
            // A dismissed confirmation returns null, which counts as cancelling, so only an
            // explicit "Cambiar" goes on.
            if (confirmed != true) return;
        }

        _busy = true;
        // This re-renders now, so the busy state disables the lists and buttons before the probe's
        // await.
        StateHasChanged();
        try
        {
            ProbeResult probe = await Probe.ProbeAsync(address.ToString());

            if (!probe.Ok)
            {
                _error = probe.Error ?? $"No responde {ServerAddress.Display(address)}.";
                // The return still runs the finally block, so the dialog stays open, shows the
                // error and can be retried.
                return;
            }

            // `await` y NO el descarte: el login de la nueva empresa debe leer ya la conexión aplicada.
            await Connection.ApplyAsync(probe, address);

            // The dialog closes before the forced reload, which restarts the app against the newly
            // applied connection.
            MudDialog.Close(DialogResult.Ok(true));
            Nav.NavigateTo("login", forceLoad: true);
        }
        catch (ApiException exception)
        {
            _error = exception.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    private void Forget(SavedServer server)
    {
        Endpoint.ForgetServer(server.Address);
        // The list is rebuilt from the saved servers, so the same filtering still applies.
        LoadSaved();
    }

    /// <summary>
    /// Agregar un servidor NUEVO: se abre el formulario normal de conexión y, al volver con un servidor
    /// elegido, se cierra el diálogo y se vuelve a cargar la página de entrada, ya contra el que se agregó.
    /// </summary>
    private async Task AddServerAsync()
    {
        // A null result means the connection form was left without choosing a server, so nothing
        // changes.
        if (await ConnectionDialog.ShowAsync(Dialogs) is null) return;

        // `forceLoad: true`, porque la base ya es otra y conviene cambiar de URL de verdad.
        MudDialog.Close(DialogResult.Ok(true));
        Nav.NavigateTo("login", forceLoad: true);
    }

    /// <summary>
    /// Lo llaman desde la barra de la empresa (header) para abrirlo.
    /// </summary>
    public static async Task ShowAsync(IDialogService dialogs) =>
        await (await dialogs.ShowAsync<SwitchCompanyDialog>(
            "Cambiar de empresa",
            new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true })).Result;
}
