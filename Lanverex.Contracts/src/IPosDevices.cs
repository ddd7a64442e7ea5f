using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Periféricos del punto de venta (P3.20): impresora térmica, cajón, báscula y datáfono.
/// La implementación de CADA plataforma decide cómo llegar al hardware.
/// </summary>
public interface IPosDevices
{
    /// <summary>Ajustes guardados de los periféricos.</summary>
    DeviceSettings Settings { get; }

    /// <summary>Indica si los periféricos son simulados.</summary>
    bool IsSimulated { get; }

    /// <summary>Imprime el documento. Si el canal no logra imprimir, el resultado lleva el
    /// texto del fallo.</summary>
    Task<DeviceResult> PrintAsync(PrintDocumentDto document, CancellationToken ct = default);

    /// <summary>Pulso del cajón.</summary>
    Task<DeviceResult> OpenDrawerAsync(CancellationToken ct = default);

    /// <summary>Trabajos de impresión pendientes.</summary>
    IReadOnlyList<PrintJobInfo> PendingJobs { get; }

    /// <summary>Reintenta imprimir los trabajos pendientes.</summary>
    Task RetryPendingAsync(CancellationToken ct = default);

    /// <summary>Descarta uno de la lista sin imprimirlo.</summary>
    Task DiscardJobAsync(Guid jobId, CancellationToken ct = default);

    /// <summary>Prueba explícita desde Configuración → Periféricos: imprime un ticket de
    /// prueba usando la configuración actual.</summary>
    Task<DeviceResult> TestPrintAsync(CancellationToken ct = default);

    /// <summary>Estado de los periféricos y de la cola de impresión.</summary>
    Task<DeviceStatusDto> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Descubrimiento de impresoras.</summary>
    Task<DeviceDiscoveryDto> DiscoverAsync(CancellationToken ct = default);

    /// <summary>Guarda los ajustes de periféricos del equipo (P3.20).</summary>
    Task SaveSettingsAsync(DeviceSettings settings, CancellationToken ct = default);

    /// <summary>Últimas líneas de la bitácora de periféricos.</summary>
    Task<IReadOnlyList<string>> GetLogAsync(int lines = 200, CancellationToken ct = default);

    /// <summary>Se dispara al cambiar los ajustes.</summary>
    event Action? Changed;
}
