/*
 * Declares a data-reset overview read and a reset call that takes a request and returns a result.
 */
namespace Lanverex.Contracts;

public interface IDataResetClient
{
    /// <summary>Pestaña "Datos de prueba".</summary>
    Task<DataResetOverviewDto> GetDataResetAsync(CancellationToken ct = default);

    /// <summary>Limpiar datos.</summary>
    Task<DataResetResultDto> ResetDataAsync(DataResetRequest request, CancellationToken ct = default);
}
