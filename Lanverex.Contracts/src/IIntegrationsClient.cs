using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Credenciales de integraciones externas: cada integración tiene su propia
/// llave.
/// </summary>
public interface IIntegrationsClient
{
    /// <summary>
    /// Listing and updating return IntegrationDto. Only creating and rotating return
    /// IntegrationKeyDto.
    /// </summary>
    Task<IReadOnlyList<IntegrationDto>> GetIntegrationsAsync(CancellationToken ct = default);

    /// <summary>Crea la integración y entrega su llave.</summary>
    Task<IntegrationKeyDto> CreateIntegrationAsync(SaveIntegrationRequest request, CancellationToken ct = default);
    Task<IntegrationDto> UpdateIntegrationAsync(Guid id, SaveIntegrationRequest request, CancellationToken ct = default);

    /// <summary>Cambia la llave y entrega la nueva.</summary>
    Task<IntegrationKeyDto> RotateIntegrationKeyAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Active can be switched on and off. Revoking is a separate call from deactivating.
    /// </summary>
    Task<IntegrationDto> SetIntegrationActiveAsync(Guid id, bool active, CancellationToken ct = default);
    Task<IntegrationDto> RevokeIntegrationAsync(Guid id, CancellationToken ct = default);
}
