using System.Threading;
using System.Threading.Tasks;

namespace Lanverex.Contracts;

/// <summary>Impresora de etiquetas que recibe el contenido crudo en su lenguaje.</summary>
public interface ILabelPrinter
{
    bool IsConfigured { get; }

    LabelLanguage Language { get; }

    /// <summary>
    /// The content must be written in the printer's Language.
    /// </summary>
    Task<DeviceResult> PrintRawAsync(string content, CancellationToken ct = default);

    Task<DeviceResult> PrintRawAsync(byte[] data, CancellationToken ct = default);
}
