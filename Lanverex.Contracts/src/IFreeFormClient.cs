using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Documentos libres: los rangos de número de control.
/// </summary>
public interface IFreeFormClient
{
    Task<IReadOnlyList<ControlNumberRangeDto>> GetControlRangesAsync(CancellationToken ct = default);
    /// <summary>
    /// Saving takes a nullable id and returns the stored range.
    /// </summary>
    Task<ControlNumberRangeDto> SaveControlRangeAsync(Guid? id, SaveControlNumberRangeRequest request,
        CancellationToken ct = default);
}
