using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Conceptos o motivos de entrada y salida de caja.
/// </summary>
public interface ICashConceptsClient
{
    /// <summary>
    /// Todos los conceptos para el gestor, activos e inactivos.
    /// </summary>
    Task<IReadOnlyList<CashConceptDto>> GetAllCashConceptsAsync(CancellationToken ct = default);

    /// <summary>
    /// Crea o renombra un concepto. Con <paramref name="id"/> nulo es un concepto nuevo.
    /// </summary>
    Task<CashConceptDto> SaveCashConceptAsync(Guid? id, SaveCashConceptRequest request, CancellationToken ct = default);
}
