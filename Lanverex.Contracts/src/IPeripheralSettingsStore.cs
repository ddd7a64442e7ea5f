using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Ajustes de los periféricos POS del equipo (impresora/cajón/báscula/datáfono, P3.20).
/// Cada host lo persiste a su manera.
/// </summary>
public interface IPeripheralSettingsStore
{
    /// <summary>Lo último guardado.</summary>
    PeripheralSettings Current { get; }

    /// <summary>Persiste el cambio.</summary>
    Task SaveAsync(PeripheralSettings settings, CancellationToken ct = default);
}
