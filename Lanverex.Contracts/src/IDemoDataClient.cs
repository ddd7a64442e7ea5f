using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Demo catalog of the company. Each call returns the resulting demo state.
/// </summary>
public interface IDemoDataClient
{
    /// <summary>Estado de demo de la empresa.</summary>
    Task<DemoDataDto> GetDemoDataAsync(CancellationToken ct = default);

    /// <summary>Carga o actualiza el catálogo demo.</summary>
    Task<DemoDataDto> LoadDemoDataAsync(CancellationToken ct = default);

    /// <summary>Retira los datos de demo.</summary>
    Task<DemoDataDto> RemoveDemoDataAsync(CancellationToken ct = default);
}
