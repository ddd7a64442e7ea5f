using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Cambio del puerto del servidor local Lanverex (configurado en Ajustes). El cambio queda
/// guardado en el puerto local de la app y en la "cola" que lee el servicio al arrancar:
/// al reiniciarlo, el servidor local y todos los clientes se conectan en el puerto nuevo.
///
/// No existe refresco en caliente: el API construye la URL base de sus clientes al crearse,
/// así que NUNCA se cambia el puerto en caliente — siempre reinicio (ver
/// <see cref="LocalServerSetupResult"/>). La implementación de escritorio está en
/// DesktopClient (LocalServerSetupClient) y se registra solo en esa plataforma — el resto
/// de plataformas recibirá <c>NotSupportedException</c>.
/// </summary>
public interface ILocalServerSetup
{
    /// <summary>Hay backend local de escritorio: este equipo es el servidor del local.</summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Guarda el puerto nuevo y lo deja pendiente para el próximo arranque
    /// (<see cref="LocalServerSetupResult.RestartRequired"/> si el servicio corre con otro
    /// usuario, <see cref="LocalServerSetupResult.HotReloadOnRestart"/> sin servicio).
    /// </summary>
    Task<LocalServerSetupResult> ReconfigureAsync(int httpPort, CancellationToken ct = default);
}
