using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Una línea del auxiliar de proveedores.
///
/// Una factura de compra suma; un abono y una nota de crédito restan. El saldo
/// es la suma con su signo. La nota lleva «Document» con el número propio de
/// «NC· » para que se diferencie de un abono de un vistazo — mismo criterio que
/// poss con la cartera de clientes.
/// </summary>
public class SupplierAccountEntry : Entity, IImmutableDocument
{
    private SupplierAccountEntry() { Document = string.Empty; }

    public SupplierAccountEntry(Guid supplierId, DateTime occurredUtc, SupplierEntryKind kind,
        decimal amount, string document, Guid? documentId, string? invoiceReference,
        DateOnly? dueOn, Guid userId)
    {
        // Zero and negative amounts are rejected; the sign comes from Kind through Signed, never
        // from Amount.
        if (amount <= 0)
            throw new DomainException("payable.amount", "El valor debe ser mayor que cero.");

        SupplierId = supplierId;
        OccurredUtc = occurredUtc;
        Kind = kind;
        Amount = amount;
        Document = document;
        DocumentId = documentId;
        // A blank invoice reference is stored as null, otherwise trimmed.
        InvoiceReference = string.IsNullOrWhiteSpace(invoiceReference) ? null : invoiceReference.Trim();
        DueOn = dueOn;
        UserId = userId;
    }

    public Guid SupplierId { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public SupplierEntryKind Kind { get; private set; }

    /// <summary>Siempre positivo; el signo lo da el tipo.</summary>
    public decimal Amount { get; private set; }

    public string Document { get; private set; }
    public Guid? DocumentId { get; private set; }

    /// <summary>La referencia con que el proveedor nos emitió la factura, cuando
    /// viene de una compra. Es la que busca para conciliar.</summary>
    public string? InvoiceReference { get; private set; }

    public DateOnly? DueOn { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>Lo que la línea suma a lo que debemos.</summary>
    public decimal Signed => Kind switch
    {
        SupplierEntryKind.Invoice or SupplierEntryKind.PaymentReversal => Amount,
        _ => -Amount
    };
}
