/*
 * Tracks one paper document for a sale, issued through a digital printer provider, from Pending
 * until the provider returns a control number. The constructor makes the first attempt due at
 * once. MarkUnreachable keeps the document pending and pushes NextAttemptUtc back, MarkRejected
 * clears the schedule, and Retry queues it again. Once MarkIssued succeeds, the other transitions
 * either return early or throw, so the issued data is never overwritten.
 */
using System;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>Factura/tiquete en papel emitido a través de un PDP habilitado por la DIAN.</summary>
public class DigitalPrinterDocument : Entity
{
    private DigitalPrinterDocument() { }

    public DigitalPrinterDocument(Guid saleId, Guid registerId, FiscalDeviceDocumentKind kind,
        DigitalPrinterProvider provider, FiscalEnvironment environment, DateTime nowUtc)
    {
        SaleId = saleId;
        RegisterId = registerId;
        Kind = kind;
        Provider = provider;
        Environment = environment;
        CreatedUtc = nowUtc;
        Status = DigitalDocumentStatus.Pending;
        NextAttemptUtc = nowUtc;
    }

    public Guid SaleId { get; private set; }
    public Guid RegisterId { get; private set; }
    public FiscalDeviceDocumentKind Kind { get; private set; }
    public DigitalPrinterProvider Provider { get; private set; }
    public FiscalEnvironment Environment { get; private set; }
    public DigitalDocumentStatus Status { get; private set; }
    public DateTime CreatedUtc { get; private set; }
    public string? DocumentNumber { get; private set; }
    public string? ControlNumber { get; private set; }
    public DateTime? IssuedUtc { get; private set; }
    public string? Url { get; private set; }
    public string? ProviderReference { get; private set; }
    public int Attempts { get; private set; }
    public string? LastError { get; private set; }
    public DateTime? NextAttemptUtc { get; private set; }
    public bool IsIssued => Status == DigitalDocumentStatus.Issued;

    public void MarkIssued(string? documentNumber, string controlNumber, string? url,
        string? providerReference, DateTime nowUtc)
    {
        if (IsIssued)
            throw new DomainException("digital_printer.already_issued", "Este documento ya tiene número de control.");
        if (string.IsNullOrWhiteSpace(controlNumber))
            throw new DomainException("digital_printer.control", "El proveedor no devolvió el número de control.");

        // A successful issue also counts as an attempt, so Attempts covers every provider call
        // recorded here.
        Attempts++;
        Status = DigitalDocumentStatus.Issued;
        DocumentNumber = string.IsNullOrWhiteSpace(documentNumber) ? null : documentNumber.Trim();
        ControlNumber = controlNumber.Trim();
        Url = string.IsNullOrWhiteSpace(url) ? null : url.Trim();
        ProviderReference = providerReference;
        IssuedUtc = nowUtc;
        LastError = null;
        NextAttemptUtc = null;
    }

    public void MarkUnreachable(string error, DateTime nowUtc)
    {
        if (IsIssued) return;
        Attempts++;
        Status = DigitalDocumentStatus.Pending;
        LastError = Trim(error);
        // Attempts is incremented first, so the delay starts at 2 minutes. The exponent is capped
        // at 5 and the result at 30, giving 2, 4, 8, 16 and then 30 minutes for the fifth attempt
        // and later ones (32 capped).
        NextAttemptUtc = nowUtc.AddMinutes(Math.Min(30, Math.Pow(2, Math.Min(Attempts, 5))));
    }

    public void MarkRejected(string error)
    {
        if (IsIssued) return;
        Attempts++;
        Status = DigitalDocumentStatus.Rejected;
        LastError = Trim(error);
        // A rejection clears the schedule, and only Retry sets it again.
        NextAttemptUtc = null;
    }

    public void Retry(DateTime nowUtc)
    {
        if (IsIssued)
            throw new DomainException("digital_printer.already_issued", $"Este documento ya tiene el número de control {ControlNumber}.");

        Status = DigitalDocumentStatus.Pending;
        // Attempts is not reset, so a later MarkUnreachable resumes the backoff at the capped
        // delay.
        NextAttemptUtc = nowUtc;
    }

    private static string Trim(string? error)
    {
        // Blank or null errors become a fixed text, and longer ones are cut to 500 characters.
        var e = string.IsNullOrWhiteSpace(error) ? "Sin detalle" : error.Trim();
        return e.Length <= 500 ? e : e[..500];
    }
}
