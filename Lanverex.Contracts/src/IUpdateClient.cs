namespace Lanverex.Contracts;

/// <summary>Actualizaciones del servidor y del POS de escritorio.</summary>
public interface IUpdateClient
{
    /// <summary>Panel «Actualizaciones» — estado actual.</summary>
    Task<UpdateStatusDto> GetServerUpdateAsync(CancellationToken ct = default);

    /// <summary>Consulta si hay una actualización disponible.</summary>
    Task<UpdateStatusDto> CheckServerUpdateAsync(CancellationToken ct = default);

    /// <summary>Instalación manual iniciada por un usuario autenticado.</summary>
    Task<UpdateStatusDto> ApplyServerUpdateAsync(CancellationToken ct = default);

    /// <summary>Poll del cliente de escritorio — misma fuente que el panel «Actualizaciones».</summary>
    Task<PosReleaseDto> GetAppReleaseAsync(string? platform = null, CancellationToken ct = default);
}
