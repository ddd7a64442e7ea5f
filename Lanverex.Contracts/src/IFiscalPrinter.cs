using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>
/// Impresora fiscal de escritorio.
/// </summary>
public interface IFiscalPrinter
{
    /// <summary>Hay impresora fiscal configurada en esta caja.</summary>
    bool IsConfigured { get; }

    /// <summary>Modelo de la impresora fiscal.</summary>
    FiscalPrinterModel Model { get; }

    /// <summary>
    /// Envía el documento y espera la respuesta. El resultado dice si la
    /// impresora respondió.
    /// </summary>
    Task<FiscalPrintResult> PrintAsync(FiscalDocumentDto document, CancellationToken ct = default);

    /// <summary>Reporte X (lectura sin cierre).</summary>
    Task<FiscalPrintResult> ReportXAsync(CancellationToken ct = default);

    /// <summary>
    /// Reporte Z (cierre total, pone a cero): el cierre de caja del día.
    /// </summary>
    Task<FiscalPrintResult> ReportZAsync(CancellationToken ct = default);

    /// <summary>
    /// Estado de la impresora.
    /// </summary>
    Task<FiscalPrinterStatusDto> GetStatusAsync(CancellationToken ct = default);
}
