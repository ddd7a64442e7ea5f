using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Deleting with checks, plus a recycle bin per family. CheckDeletionAsync lists the targets that
/// DeleteMasterAsync accepts as moveTo.
/// </summary>
public interface IDeletionClient
{
    /// <summary>Pregunta qué impide borrar el registro, qué se le moverá y a quiénes, y a dónde se puede mover.</summary>
    Task<DeletionCheckDto> CheckDeletionAsync(MasterKind kind, Guid id,
        CancellationToken ct = default);

    /// <summary>Borra el registro y manda a su papelera. Con <paramref name="moveTo"/> mueve lo que lo usa.</summary>
    Task<DeletionResultDto> DeleteMasterAsync(MasterKind kind, Guid id,
        Guid? moveTo = null, CancellationToken ct = default);

    /// <summary>La papelera de una familia.</summary>
    Task<IReadOnlyList<DeletedRecordDto>> GetDeletedAsync(MasterKind kind,
        CancellationToken ct = default);

    /// <summary>Saca un registro de la papelera.</summary>
    Task<DeletionResultDto> RestoreMasterAsync(MasterKind kind, Guid id,
        CancellationToken ct = default);
}
