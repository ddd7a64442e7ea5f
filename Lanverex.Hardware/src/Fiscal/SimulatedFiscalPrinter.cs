/*
 * Simulates a fiscal printer with files under the given devices directory. A JSON state file keeps
 * the last invoice, credit note, debit note and Z numbers, and each printed document is saved as a
 * text file in a "simulated-fiscal" subfolder. A print loads the state, bumps the counter for the
 * document's kind, writes the rendered text, then saves the state. A Z report bumps only the Z
 * counter, and an X report reads and writes nothing. Printed documents carry LastZ + 1, the number
 * of the Z report not yet issued.
 */
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Hardware.Fiscal;

/// <summary>
/// Réplica en archivos de una impresora fiscal, para desarrollar sin la máquina: cada documento
/// queda guardado tal como se habría impreso y el estado guarda la numeración y el reporte Z.
/// </summary>
public sealed class SimulatedFiscalPrinter : IFiscalPrinter
{
    public const string Serial = "SIM0000001";

    private readonly string _devicesDirectory;

    public SimulatedFiscalPrinter(string devicesDirectory)
    {
        _devicesDirectory = devicesDirectory;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Counters start at zero when the state file is missing or unreadable, so the first invoice is
    /// 00000001.
    /// </summary>
    private sealed record State(int LastInvoice, int LastCreditNote, int LastDebitNote, int LastZ);

    private string StateFile => Path.Combine(_devicesDirectory, "fiscal-simulated.json");
    private string OutputDir => Path.Combine(_devicesDirectory, "simulated-fiscal");

    public bool IsConfigured => true;
    public FiscalPrinterModel Model => FiscalPrinterModel.Simulated;

    public async Task<FiscalPrintResult> PrintAsync(FiscalDocumentDto document, CancellationToken ct = default)
    {
        // Rejected before any file is read or written, so no counter advances for an empty
        // document.
        if (document.Lines.Count == 0)
            return new FiscalPrintResult(false, "El documento no tiene productos.", null, null, null);

        var state = await LoadAsync(ct);
        // Any kind other than credit or debit note counts as an invoice; for example, LastInvoice
        // 41 becomes 42.
        state = document.Kind switch
        {
            FiscalDocumentKind.CreditNote => state with { LastCreditNote = state.LastCreditNote + 1 },
            FiscalDocumentKind.DebitNote => state with { LastDebitNote = state.LastDebitNote + 1 },
            _ => state with { LastInvoice = state.LastInvoice + 1 },
        };
        // Reads back the counter just bumped and pads it to eight digits: 42 becomes "00000042".
        var number = (document.Kind switch
        {
            FiscalDocumentKind.CreditNote => state.LastCreditNote,
            FiscalDocumentKind.DebitNote => state.LastDebitNote,
            _ => state.LastInvoice,
        }).ToString("D8");

        Directory.CreateDirectory(OutputDir);
        var text = string.Join(Environment.NewLine, Render(document, number, state.LastZ + 1));
        // The name combines local time to the second with the kind and number, so files stay
        // distinct even within one second.
        await File.WriteAllTextAsync(
            Path.Combine(OutputDir, $"{DateTime.Now:yyyyMMdd-HHmmss}-{document.Kind}-{number}.txt"), text, ct);

        // State is saved only after the document file is written; if that write throws, the
        // incremented counter is not persisted.
        await SaveAsync(state, ct);
        return new FiscalPrintResult(true, "Documento fiscal simulado.", number, Serial, state.LastZ + 1);
    }

    public Task<FiscalPrintResult> ReportXAsync(CancellationToken ct = default)
        => Task.FromResult(new FiscalPrintResult(true, "Reporte X simulado.", null, Serial, null));

    public async Task<FiscalPrintResult> ReportZAsync(CancellationToken ct = default)
    {
        var state = await LoadAsync(ct);
        // After this, new documents are stamped with the following Z number.
        state = state with { LastZ = state.LastZ + 1 };
        await SaveAsync(state, ct);
        return new FiscalPrintResult(true, $"Reporte Z {state.LastZ} simulado.", null, Serial, state.LastZ);
    }

    public async Task<FiscalPrinterStatusDto> GetStatusAsync(CancellationToken ct = default)
    {
        var state = await LoadAsync(ct);
        // Reports only the invoice counter; credit and debit note counters are not shown.
        return new FiscalPrinterStatusDto(
            DeviceState.Ready, "Simulación", Serial, state.LastInvoice.ToString("D8"), state.LastZ);
    }

    private static IEnumerable<string> Render(FiscalDocumentDto d, string number, int z)
    {
        yield return (d.Kind switch
        {
            FiscalDocumentKind.CreditNote => "NOTA DE CREDITO",
            FiscalDocumentKind.DebitNote => "NOTA DE DEBITO",
            _ => "FACTURA",
        }) + " " + number;

        yield return "RIF/CI: " + d.CustomerTaxId + "  " + d.CustomerName;
        // The affected-invoice line appears only for documents that carry a reference.
        if (d.Reference is { } reference)
            yield return $"FACTURA AFECTADA: {reference.Number} {reference.MachineSerial} {reference.Date:dd/MM/yyyy}";

        foreach (var line in d.Lines)
            yield return $"{line.Quantity:0.###} x {line.UnitPrice:0.00} ({line.Tax}) {line.Description}";
        // Comments may be null and then contribute no lines.
        foreach (var comment in d.Comments ?? [])
            yield return comment;
        // Payment codes are zero-padded to two digits, so code 1 prints as "01".
        foreach (var payment in d.Payments)
            yield return $"{payment.Code:D2} {payment.Name}: {payment.Amount:0.00}";

        yield return $"TOTAL {d.Total:0.00}";
        // The footer repeats the fixed serial and the Z number passed in by PrintAsync.
        yield return $"MH {Serial}  Z {z}";
    }

    /// <summary>
    /// A missing file, a JSON "null" or malformed JSON all yield zero counters; other I/O errors
    /// propagate to the caller.
    /// </summary>
    private async Task<State> LoadAsync(CancellationToken ct)
    {
        try
        {
            return File.Exists(StateFile)
                ? JsonSerializer.Deserialize<State>(await File.ReadAllTextAsync(StateFile, ct), Json) ?? new State(0, 0, 0, 0)
                : new State(0, 0, 0, 0);
        }
        catch (JsonException) { return new State(0, 0, 0, 0); }
    }

    private async Task SaveAsync(State state, CancellationToken ct)
    {
        // ReportZAsync can be the first call ever made, so the directory is created here as well
        // as in PrintAsync.
        Directory.CreateDirectory(_devicesDirectory);
        await File.WriteAllTextAsync(StateFile, JsonSerializer.Serialize(state, Json), ct);
    }
}
