using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Documento emitido por una impresora fiscal: queda registrado tanto si se intentó
/// como si ya salió.
/// </summary>
public partial class FiscalDeviceDocument : Entity
{
    private FiscalDeviceDocument() { }

    /// <summary>
    /// A new document has no number and no PrintedUtc, and it stays that way until Confirm.
    /// </summary>
    public FiscalDeviceDocument(Guid saleId, Guid registerId, FiscalDeviceDocumentKind kind, DateTime nowUtc)
    {
        SaleId = saleId;
        RegisterId = registerId;
        Kind = kind;
        CreatedUtc = nowUtc;
    }

    public Guid SaleId { get; private set; }
    public Guid RegisterId { get; private set; }
    public FiscalDeviceDocumentKind Kind { get; private set; }
    public DateTime CreatedUtc { get; private set; }

    /// <summary>Número con el que la impresora numeró el documento.</summary>
    public string? Number { get; private set; }
    public string? MachineSerial { get; private set; }
    /// <summary>Número del reporte Z en el que quedó recogido.</summary>
    public int? ZNumber { get; private set; }
    /// <summary>Null mientras el documento no haya salido por la impresora.</summary>
    public DateTime? PrintedUtc { get; private set; }
    public bool IsPrinted => PrintedUtc is not null;
    public int Attempts { get; private set; }
    public string? LastError { get; private set; }

    public void Fail(string error)
    {
        // A failure reported after printing is ignored so it cannot overwrite the state of a
        // confirmed print. Errors are capped at 300 characters.
        if (IsPrinted) return;
        Attempts++;
        LastError = error.Length > 300 ? error[..300] : error;
    }

    public void Confirm(string? number, string? machineSerial, int? zNumber, DateTime nowUtc)
    {
        // Confirming twice is refused so the printed number and the Z report are never
        // overwritten.
        if (IsPrinted)
            throw new DomainException("fiscal_device.already_printed", "Este documento ya salió por la impresora fiscal.");

        Number = string.IsNullOrWhiteSpace(number) ? null : number.Trim();
        // The serial is upper-cased so the same machine always compares equal.
        MachineSerial = string.IsNullOrWhiteSpace(machineSerial) ? null : machineSerial.Trim().ToUpperInvariant();
        ZNumber = zNumber;
        PrintedUtc = nowUtc;
        // Confirmation counts as an attempt too.
        Attempts++;
        LastError = null;
    }
}
