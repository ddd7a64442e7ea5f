namespace Lanverex.Contracts;

/// <summary>Configuración inicial del servidor — se llama antes de que exista ninguna
/// sucursal, así que ninguna tabla ni catálogo está disponible todavía.</summary>
public interface ISetupClient
{
    /// <summary>Si el servidor ya fue configurado.</summary>
    Task<SetupStatusDto> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Crea la sucursal principal y su administrador.</summary>
    Task CompleteAsync(SetupRequest request, CancellationToken ct = default);
}
