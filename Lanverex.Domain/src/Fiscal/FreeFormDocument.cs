using System;
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Fiscal;

/// <summary>
/// Una forma libre entregada al cliente: queda registrado de qué lote y con qué número
/// salió cada documento.
/// </summary>
public class FreeFormDocument : Entity
{
    private FreeFormDocument() { ControlNumber = string.Empty; }

    /// <summary>
    /// Keeps the control number exactly as it was issued, so later edits to the lot's prefix do not
    /// change it.
    /// </summary>
    public FreeFormDocument(Guid saleId, Guid registerId, Guid rangeId, FiscalDeviceDocumentKind kind,
        string controlNumber, DateTime nowUtc)
    {
        SaleId = saleId;
        RegisterId = registerId;
        RangeId = rangeId;
        Kind = kind;
        ControlNumber = controlNumber;
        CreatedUtc = nowUtc;
    }

    public Guid SaleId { get; private set; }
    public Guid RegisterId { get; private set; }
    public Guid RangeId { get; private set; }
    public FiscalDeviceDocumentKind Kind { get; private set; }
    public string ControlNumber { get; private set; }
    public DateTime CreatedUtc { get; private set; }
}
