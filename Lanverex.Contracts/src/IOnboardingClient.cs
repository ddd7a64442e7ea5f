using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Lista de arranque (P3.27) y diagnóstico de soporte. La lista la calcula el servidor desde el
/// estado REAL del local (la implementación llama a los endpoints de
/// <c>Lanverex.Api.Sales.OnboardingEndpoints</c>).
/// </summary>
public interface IOnboardingClient
{
    /// <summary>Lista de arranque con el estado real de cada paso del local.</summary>
    Task<OnboardingDto> GetOnboardingAsync(CancellationToken ct = default);

    /// <summary>Archivo descargable para soporte.</summary>
    Task<byte[]> GetDiagnosticsAsync(CancellationToken ct = default);
}
