using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Puente del hardware local de la caja.
/// </summary>
public interface IHardwareBridge
{
    /// <summary>
    /// Envía bytes crudos a uno de sus puertos de escritura.
    /// </summary>
    Task SendRawAsync(string target, byte[] data, CancellationToken ct = default);

    /// <summary>
    /// Dispositivos y puertos disponibles en el puente.
    /// </summary>
    Task<BridgeDevicesDto> GetBridgeDevicesAsync(CancellationToken ct = default);
}
