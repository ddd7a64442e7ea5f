using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Acceso a la red local del servidor Lanverex (Ajustes → Configuración general →
/// "Acceso a la red local"): en "Solo este equipo" el API escucha en 127.0.0.1 (lo que queda
/// desde el instalador); en "Toda la red local" escucha en 0.0.0.0 para que otros equipos
/// del local se conecten, con la contraseña del administrador como condición.
/// La implementación está en DesktopClient (LocalNetworkAccessClient) y se registra solo en
/// la app de escritorio del servidor — el resto de plataformas recibirá
/// <c>NotSupportedException</c>; guarda el cambio como en Windows (ServerSetupView).
/// </summary>
public interface ILocalNetworkAccess
{
    /// <summary>Hay backend local de escritorio: este equipo es el servidor del local.</summary>
    bool IsAvailable { get; }

    /// <summary>Lectura inicial: el modo actual (en qué dirección ESTUVO escuchando el
    /// arranque), la contraseña ya configurada y la lista de direcciones del equipo por las que se
    /// puede entrar con "Toda la red local".</summary>
    Task<NetworkAccessStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// <paramref name="anyNetwork"> true = red local, false = solo este equipo</paramref>.
    /// Si el servicio corre con otro usuario, escribe el held-back y pide el relanzarlo con
    /// permisos de administrador (mismo patrón que el cambio de puerto); el arranque aplica.
    /// Sin servicio → <see cref="LocalServerSetupResult.Succeeded"/> =
    /// <see cref="LocalServerSetupResult.HotReloadOnRestart"/> (cola: al reiniciar el
    /// servidor). El bind 0.0.0.0 NUNCA se aplica en caliente — siempre reinicio.
    /// </summary>
    Task<LocalServerSetupResult> SetAnyNetworkAsync(bool anyNetwork, CancellationToken ct = default);
}
