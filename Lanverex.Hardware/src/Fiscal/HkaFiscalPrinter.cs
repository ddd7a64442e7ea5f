/*
 * Prints fiscal documents, X and Z reports and status queries on the printer by exchanging framed
 * commands over a link from the injected factory, each operation running on the thread pool. Every
 * operation opens its own link through TryOpen and disposes it when done. Printing first checks
 * status and cancels any half-finished document. It then reads the counters, sends the protocol's
 * commands and reads the counters again, so an unchanged number counts as failure. Send waits for
 * one acknowledgement byte per frame, while Status and Counters each read one LRC-checked reply
 * through ReadFrame.
 */
using Lanverex.Contracts;

namespace Lanverex.Hardware.Fiscal;

/// <summary>
/// Impresora fiscal HKA por enlace serie.
/// Lleva el cálculo de impuestos; el programa solo reparte qué tasa aplica
/// a cada ítem.
/// </summary>
public sealed class HkaFiscalPrinter : IFiscalPrinter
{
    /// <summary>
    /// Called once per operation; a null result is handled like a failed open.
    /// </summary>
    private readonly Func<IFiscalLink?> _open;

    private const int CommandTimeout = 4_000;
    /// <summary>
    /// Both timeouts are milliseconds passed to each single-byte read, not to a whole exchange.
    /// </summary>
    private const int ReportTimeout = 60_000;   // un reporte Z puede tardar
    /// <summary>
    /// With 3 attempts, a rejected command can wait up to 3 × 4 000 = 12 s, and a report up to 180
    /// s.
    /// </summary>
    private const int Retries = 3;

    public HkaFiscalPrinter(Func<IFiscalLink?> open) => _open = open;

    public bool IsConfigured => true;
    public FiscalPrinterModel Model => FiscalPrinterModel.TheFactoryHka;

    public Task<FiscalPrintResult> PrintAsync(FiscalDocumentDto document, CancellationToken ct = default)
        => Task.Run(() =>
        {
            using var link = TryOpen(out var error);
            if (link is null)
                return new FiscalPrintResult(false, error);

            var status = Status(link);
            if (status is null)
                return new FiscalPrintResult(false, "La impresora fiscal no responde. Revise que esté encendida y el cable.");
            if (status.Value.State is DeviceState.PaperOut or DeviceState.Error)
                return new FiscalPrintResult(false, status.Value.Message);
            if (status.Value.DocumentInProgress && !Send(link, "7", CommandTimeout)) // «7»: anular lo de medio hecho
                return new FiscalPrintResult(false, "La impresora fiscal tiene un documento a medias y no se pudo anular.");

            // Read before the document so the matching counter can be compared afterwards.
            var before = Counters(link);

            foreach (var cmd in HkaProtocol.Commands(document))
            {
                // Cancellation is only observed between frames, never in the middle of a send.
                ct.ThrowIfCancellationRequested();
                if (!Send(link, cmd, CommandTimeout))
                {
                    // The result of this cancel is ignored, because the document is already
                    // reported as not issued.
                    Send(link, "7", CommandTimeout);
                    // The message quotes at most the first 20 characters of the failing command.
                    return new FiscalPrintResult(false, $"La impresora fiscal rechazó el documento (en «{cmd[..Math.Min(cmd.Length, 20)]}»). No quedó emitido.");
                }
            }

            var after = Counters(link);
            var numberRaw = document.Kind switch
            {
                FiscalDocumentKind.CreditNote => after?.LastCreditNote,
                FiscalDocumentKind.DebitNote => after?.LastDebitNote,
                _ => after?.LastInvoice,
            };
            // If the counters could not be read, the comparison is skipped and the document is
            // reported as issued. For example, a before value of "00000123" and an after value of
            // "00000123" gives a failure.
            if (numberRaw is not null &&
                numberRaw == document.Kind switch
                {
                    FiscalDocumentKind.CreditNote => before?.LastCreditNote,
                    FiscalDocumentKind.DebitNote => before?.LastDebitNote,
                    _ => before?.LastInvoice,
                })
                return new FiscalPrintResult(false, "La impresora fiscal no avanzó su numeración: revise si el documento salió impreso.");

            // "00000124" becomes "124", while "00000000" trims to empty and so keeps the raw
            // value.
            var trimmed = numberRaw?.TrimStart('0');
            var num = trimmed is { Length: > 0 } ? trimmed : numberRaw;
            var serial = after?.Serial;
            // Reported as the next Z number: a counter of 41 gives 42.
            var zNext = after?.ZCounter is { } z ? z + 1 : (int?)null;
            return new FiscalPrintResult(true, "Documento fiscal emitido.", num, serial, zNext);
        }, ct);

    public Task<FiscalPrintResult> ReportXAsync(CancellationToken ct = default)
        => ReportAsync("I0X", "X", ct);

    public Task<FiscalPrintResult> ReportZAsync(CancellationToken ct = default)
        => ReportAsync("I0Z", "Z", ct);

    private Task<FiscalPrintResult> ReportAsync(string command, string name, CancellationToken ct)
        => Task.Run(() =>
        {
            using var link = TryOpen(out var error);
            if (link is null) return new FiscalPrintResult(false, error);
            if (!Send(link, command, ReportTimeout))
                return new FiscalPrintResult(false, $"La impresora fiscal no imprimió el reporte {name}.");
            // Unlike printing, the Z number here is the counter as read, without adding 1.
            var counters = Counters(link);
            return new FiscalPrintResult(true, $"Reporte {name} impreso.",
                MachineSerial: counters?.Serial, ZNumber: counters?.ZCounter);
        }, ct);

    public Task<FiscalPrinterStatusDto> GetStatusAsync(CancellationToken ct = default)
        => Task.Run(() =>
        {
            using var link = TryOpen(out var error);
            if (link is null)
                return new FiscalPrinterStatusDto(DeviceState.Offline, error);
            // Null means no valid frame with exactly two status bytes arrived.
            var status = Status(link);
            if (status is null)
                return new FiscalPrinterStatusDto(DeviceState.Offline,
                    "La impresora fiscal no responde.");
            var counters = Counters(link);
            return new FiscalPrinterStatusDto(status.Value.State, status.Value.Message,
                counters?.Serial, counters?.LastInvoice, counters?.ZCounter);
        }, ct);

    private IFiscalLink? TryOpen(out string? error)
    {
        try
        {
            error = null;
            // Only these four exception types become an error message; any other exception
            // propagates to the caller's task.
            return _open();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or InvalidOperationException or ArgumentException)
        {
            error = $"No se pudo abrir el puerto de la impresora fiscal: {ex.Message}";
            return null;
        }
    }

    /// <summary>Manda un comando y espera el ACK (0x06). Reintenta si se cae la trama.</summary>
    private static bool Send(IFiscalLink link, string command, int timeout)
    {
        var frame = HkaProtocol.Frame(command);
        for (var i = 0; i < Retries; i++)
        {
            // The whole frame is resent when the reply is a NAK, any other byte or a timeout.
            link.Write(frame);
            if (link.ReadByte(timeout) == HkaProtocol.Ack) return true;
        }
        return false;
    }

    private static (bool DocumentInProgress, DeviceState State, string Message)? Status(IFiscalLink link)
    {
        // ENQ goes out as a bare byte, not wrapped in a frame.
        link.Write([HkaProtocol.Enq]);
        var frame = ReadFrame(link, CommandTimeout);
        return frame is { Length: 2 } ? HkaProtocol.ParseStatus(frame[0], frame[1]) : null;
    }

    private static HkaProtocol.Counters? Counters(IFiscalLink link)
    {
        link.Write(HkaProtocol.Frame("S1"));
        var frame = ReadFrame(link, CommandTimeout);
        // A reply that starts without "S1" or is too short parses to all-null counters rather than
        // null.
        return frame is null ? null : HkaProtocol.ParseS1(System.Text.Encoding.ASCII.GetString(frame));
    }

    /// <summary>Lee una trama de respuesta: STX … ETX LRC, ya confirmada.</summary>
    private static byte[]? ReadFrame(IFiscalLink link, int timeout)
    {
        int b;
        // Bytes before STX are skipped, and a timeout on any read abandons the frame.
        do { if ((b = link.ReadByte(timeout)) < 0) return null; } while (b != HkaProtocol.Stx);

        var body = new List<byte>();
        while (true)
        {
            if ((b = link.ReadByte(timeout)) < 0) return null;
            if (b == HkaProtocol.Etx) break;
            body.Add((byte)b);
        }
        // The trailing byte must equal the XOR of the body bytes combined with ETX; on a mismatch
        // the frame is dropped.
        return link.ReadByte(timeout) == HkaProtocol.Lrc(body.ToArray()) ? body.ToArray() : null;
    }
}
