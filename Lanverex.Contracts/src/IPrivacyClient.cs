using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Privacidad y P5.27: solicitudes de datos del cliente (ver/corregir/borrar/reclamo) y
/// resumen de privacidad.
/// </summary>
public interface IPrivacyClient
{
    /// <summary>Resumen de privacidad y cumplimiento (<c>api/privacy</c>).</summary>
    Task<PrivacyOverviewDto> GetPrivacyOverviewAsync(CancellationToken ct = default);

    /// <summary>Solicitudes de datos del cliente; <paramref name="openOnly"/> deja solo las pendientes.</summary>
    Task<IReadOnlyList<DataRequestDto>> GetDataRequestsAsync(bool openOnly, CancellationToken ct = default);

    /// <summary>Registra o actualiza una solicitud.</summary>
    Task<DataRequestDto> SaveDataRequestAsync(Guid? id, SaveDataRequestRequest request, CancellationToken ct = default);

    /// <summary>Responde una solicitud.</summary>
    Task<DataRequestDto> AnswerDataRequestAsync(Guid id, AnswerDataRequestRequest request, CancellationToken ct = default);
}
