/*
 * Reads and saves the server's remote-access settings; both calls return the same RemoteAccessDto
 * shape.
 */
namespace Lanverex.Contracts;

/// <summary>Configuración del acceso remoto al servidor.</summary>
public interface IRemoteAccessClient
{
    Task<RemoteAccessDto> GetRemoteAccessAsync(CancellationToken ct = default);
    Task<RemoteAccessDto> SaveRemoteAccessAsync(SaveRemoteAccessRequest request, CancellationToken ct = default);
}
