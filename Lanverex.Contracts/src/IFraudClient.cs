using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Fraud rules, alerts and on-demand checks.
/// </summary>
public interface IFraudClient
{
    /// <summary>Umbrales y bandera, para el editor.</summary>
    Task<FraudRulesDto> GetFraudRulesAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves the same shape that GetFraudRulesAsync reads and returns it as stored.
    /// </summary>
    Task<FraudRulesDto> SaveFraudRulesAsync(FraudRulesDto rules, CancellationToken ct = default);

    /// <summary>Alertas de un rango de fechas.</summary>
    Task<IReadOnlyList<FraudAlertDto>> GetFraudAlertsAsync(DateOnly from, DateOnly to,
        bool pendingOnly, CancellationToken ct = default);

    /// <summary>Marca una alerta revisada.</summary>
    Task<FraudAlertDto> ReviewFraudAlertAsync(Guid id, ReviewFraudAlertRequest request,
        CancellationToken ct = default);

    /// <summary>Revisa ahora en busca de alertas.</summary>
    Task<int> CheckFraudNowAsync(CancellationToken ct = default);
}
