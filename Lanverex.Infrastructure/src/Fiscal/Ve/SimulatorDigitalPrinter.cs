using Lanverex.Application.Abstractions;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Infrastructure.Fiscal.Ve;

/// <summary>Simulador de envío a la Imprenta Digital (no envía nada a SENIAT), para pruebas.
/// Los documentos reciben un número de control de prueba.
///
/// Un RIF/cédula fiscalmente inválido —el que trae 1111111111— se rechaza, como lo haría la
/// Imprenta y el SENIAT, para probar correcciones y reenvíos.</summary>
public sealed class SimulatorDigitalPrinter : IDigitalPrinterProvider
{
    public const string RejectingDocument = "1111111111";

    public DigitalPrinterProvider Kind => DigitalPrinterProvider.Simulator;

    public Task<DigitalPrintResult> SubmitAsync(DigitalDocumentData d, DigitalPrinterCredentials credentials, CancellationToken ct)
    {
        // Separators and letters are dropped before comparing, so the rejecting ID matches however
        // it is formatted.
        string customerDigits = new([.. d.Document.CustomerTaxId.Where(char.IsAsciiDigit)]);
        if (customerDigits == RejectingDocument)
        {
            return Task.FromResult(new DigitalPrintResult(DigitalOutcome.Rejected, null, null, null, null,
                 "El RIF o la cédula del comprador no es válido (simulación). Corrija el documento del cliente y reenvíe."));
        }

        // Series followed by the sequence padded to eight digits: series "A" and sequence 42 give
        // "A00000042". Sequences above 99,999,999 produce longer numbers.
        string control = $"{credentials.Series}{d.Sequence:D8}";
        return Task.FromResult(new DigitalPrintResult(
            DigitalOutcome.Issued, control, $"00-{d.Sequence:D8}", null,
            "SIM-" + d.InternalNumber, "Documento emitido (simulación: sin validez fiscal)."));
    }

    public Task<DigitalPrintResult> TestAsync(DigitalPrinterCredentials credentials, CancellationToken ct) =>
        Task.FromResult(new DigitalPrintResult(DigitalOutcome.Issued, null, null, null, null,
             "Simulador listo: los documentos reciben número de control de prueba."));
}
