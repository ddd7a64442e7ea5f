/*
 * Records merchandise sent back to a supplier, or a value-only credit note, under its own number.
 * The public constructor builds any kind except a credit note, copying supplier, warehouse, branch
 * and VAT treatment from the signed purchase; the static CreditNote factory builds the lineless
 * kind with its amounts fixed at creation. The expected order is to construct the document, call
 * AddLine for each product returned, then call Settle, which checks how the supplier compensates
 * and computes every total.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Documento con consecutivo propio ("DEV n") que saca mercancía del stock y que el proveedor compensa.
/// Nunca se borra: el histórico es contabilidad y auditoría. La nota crédito sin productos no
/// es un documento de este tipo: no toca nunca el inventario.
/// </summary>
public class PurchaseReturn : Entity, IImmutableDocument
{
    /// <summary>
    /// Defaults to Return; the credit note factory overrides it through its object initializer,
    /// since private setters are reachable inside the class.
    /// </summary>
    public PurchaseReturnKind Kind { get; private set; } = PurchaseReturnKind.Return;

    private PurchaseReturn()
    {
        Number = SupplierName = string.Empty; // Silencia CS8618 cuando EF hidrata la entidad.
    }

    /// <summary>Devolución o anulación total de una compra firmada.</summary>
    public PurchaseReturn(string number, DateTime occurredUtc, PurchaseEntry purchase,
        PurchaseReturnKind kind, PurchaseReturnReason reason, string? notes,
        string? supplierCreditNote, Guid userId)
    {
        // This constructor never yields a credit note; that kind only comes from CreditNote, which
        // carries no warehouse and no lines.
        if (kind == PurchaseReturnKind.CreditNote)
            throw new DomainException("purchase_return.kind", "La nota crédito sin productos se registra aparte.");
        // Enum.IsDefined rejects integers cast to the enum that match none of its declared
        // members.
        if (!Enum.IsDefined(reason))
            throw new DomainException("purchase_return.reason", "Indique el motivo de la devolución.");
        if (reason == PurchaseReturnReason.Other && string.IsNullOrWhiteSpace(notes))
            throw new DomainException("purchase_return.notes", "Explique el motivo de la devolución.");

        Number = number;
        OccurredUtc = occurredUtc;
        Kind = kind;
        // The purchase's data is copied into this document's own fields instead of being held as a
        // reference to the PurchaseEntry.
        PurchaseEntryId = purchase.Id;
        PurchaseNumber = purchase.Number;
        SupplierId = purchase.SupplierId;
        SupplierName = purchase.SupplierName;
        SupplierTaxId = purchase.SupplierTaxId;
        WarehouseId = purchase.WarehouseId;
        BranchId = purchase.BranchId;
        VatAsCost = purchase.VatAsCost;
        Reason = reason;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        // The supplier's note number is stored trimmed and upper-cased, so " nc-12 " becomes
        // "NC-12".
        SupplierCreditNote = string.IsNullOrWhiteSpace(supplierCreditNote)
            ? null
            : supplierCreditNote.Trim().ToUpperInvariant();
        UserId = userId;
    }

    /// <summary>Nota crédito por un valor, sin productos: nunca toca el inventario.</summary>
    public static PurchaseReturn CreditNote(string number, DateTime occurredUtc, Supplier supplier,
        PurchaseEntry? purchase, CreditNoteConcept concept, string? notes,
        string supplierCreditNote, decimal taxableBase, decimal taxPercent, decimal tax, Guid userId)
    {
        if (!Enum.IsDefined(concept))
            throw new DomainException("credit_note.concept", "Indique el concepto de la nota crédito.");
        if (concept == CreditNoteConcept.Other && string.IsNullOrWhiteSpace(notes))
            throw new DomainException("credit_note.notes", "Describa el concepto de la nota crédito.");
        if (string.IsNullOrWhiteSpace(supplierCreditNote))
            throw new DomainException("credit_note.number", "Digite el número de la nota crédito del proveedor.");
        if (taxableBase <= 0)
            throw new DomainException("credit_note.base", "El valor de la nota crédito debe ser mayor que cero.");
        // The tax amount is only checked for being non-negative; it is not recomputed from
        // taxableBase and taxPercent.
        if (taxPercent < 0 || taxPercent >= 100 || tax < 0)
            throw new DomainException("credit_note.tax", "Revise la tarifa del IVA.");
        // A cited purchase is optional, but if one is given it must belong to the same supplier.
        if (purchase is not null && purchase.SupplierId != supplier.Id)
            throw new DomainException("credit_note.purchase", "La compra citada es de otro proveedor.");

        // WarehouseId is not set here, so it stays null. Total is not set either: Settle computes
        // it from these amounts.
        return new PurchaseReturn
        {
            Number = number,
            OccurredUtc = occurredUtc,
            Kind = PurchaseReturnKind.CreditNote,
            PurchaseEntryId = purchase?.Id,
            PurchaseNumber = purchase?.Number,
            SupplierId = supplier.Id,
            SupplierName = supplier.Name,
            SupplierTaxId = supplier.TaxId,
            VatAsCost = purchase?.VatAsCost ?? false,
            BranchId = purchase?.BranchId,
            Concept = concept,
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim(),
            SupplierCreditNote = supplierCreditNote.Trim().ToUpperInvariant(),
            Subtotal = taxableBase,
            TaxPercent = taxPercent,
            TaxTotal = tax,
            UserId = userId
        };
    }

    public string Number { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public Guid? PurchaseEntryId { get; private set; }
    public string? PurchaseNumber { get; private set; }
    // Nulo cuando la compra tenía un proveedor no registrado (“Del comercio”, “Sin dato”).
    public Guid? SupplierId { get; private set; }
    public string SupplierName { get; private set; }
    public string? SupplierTaxId { get; private set; }
    public Guid? WarehouseId { get; private set; }
    public Guid? BranchId { get; private set; }
    public bool VatAsCost { get; private set; }
    public PurchaseReturnReason Reason { get; private set; }
    // Solo para la nota crédito sin productos.
    public CreditNoteConcept? Concept { get; private set; }
    public string? Notes { get; private set; }
    public string? SupplierCreditNote { get; private set; }
    public Guid UserId { get; private set; }
    public Guid? AuthorizedById { get; private set; }

    public IReadOnlyCollection<PurchaseReturnLine> Lines => _lines;
    public decimal Subtotal { get; private set; }
    public decimal ChargesTotal { get; private set; }
    public decimal TaxPercent { get; private set; }
    public decimal TaxTotal { get; private set; }
    public decimal AdditionalTaxTotal { get; private set; }
    public decimal RetentionTotal { get; private set; }
    public decimal Total { get; private set; }

    public PurchaseReturnSettlement Settlement { get; private set; }
    public Guid? CashSessionId { get; private set; }
    public string? Reference { get; private set; }

    private readonly List<PurchaseReturnLine> _lines = [];

    public PurchaseReturnLine AddLine(PurchaseEntryLine source, decimal quantity,
        decimal taxableBase, decimal tax, decimal additionalTaxes, string? serials)
    {
        if (Kind == PurchaseReturnKind.CreditNote)
            throw new DomainException("credit_note.lines", "La nota crédito no lleva productos.");
        if (quantity <= 0)
            throw new DomainException("purchase_return.quantity", "La cantidad a devolver debe ser mayor que cero.");

        // Line numbers run 1, 2, 3 in the order lines are added, and each line records this
        // document's Id.
        var line = new PurchaseReturnLine(Id, _lines.Count + 1, source, quantity, taxableBase, tax,
            additionalTaxes, serials);
        _lines.Add(line);
        return line;
    }

    /// <summary>
    /// Cierra el documento: definitivo, sin vuelta atrás.
    /// </summary>
    public void Settle(decimal retentionTotal, PurchaseReturnSettlement settlement, Guid? cashSessionId,
        string? reference, Guid? authorizedById,
        (decimal Subtotal, decimal Charges, decimal Tax, decimal AdditionalTax)? annulment = null)
    {
        // Only the Return kind demands lines; annulments and credit notes can be settled without
        // any.
        if (Kind == PurchaseReturnKind.Return && _lines.Count == 0)
            throw new DomainException("purchase_return.empty", "Indique qué productos se devuelven.");
        if (!Enum.IsDefined(settlement))
            throw new DomainException("purchase_return.settlement", "Indique cómo compensa el proveedor.");
        // Settling against the supplier's account needs a registered supplier, so a purchase whose
        // SupplierId was null must be paid in cash or by transfer.
        if (settlement == PurchaseReturnSettlement.Account && SupplierId is null)
            throw new DomainException("purchase_return.account",
                "La compra no tiene un proveedor registrado: elija efectivo o transferencia.");
        if (settlement == PurchaseReturnSettlement.Cash && cashSessionId is null)
            throw new DomainException("purchase_return.cash", "Indique a qué caja entra el efectivo.");
        if (settlement == PurchaseReturnSettlement.Transfer && string.IsNullOrWhiteSpace(reference))
            throw new DomainException("purchase_return.reference", "Digite la referencia de la transferencia.");

        // A return sums its lines. An annulment takes the amounts passed by the caller. A credit
        // note keeps the amounts set by the factory. An annulment settled without amounts keeps
        // its totals at zero, so the Total check below rejects it.
        if (Kind == PurchaseReturnKind.Return)
        {
            Subtotal = _lines.Sum(l => l.Base);
            TaxTotal = _lines.Sum(l => l.Tax);
            AdditionalTaxTotal = _lines.Sum(l => l.AdditionalTaxes);
        }
        else if (Kind == PurchaseReturnKind.Annulment && annulment is { } amounts)
        {
            Subtotal = amounts.Subtotal;
            ChargesTotal = amounts.Charges;
            TaxTotal = amounts.Tax;
            AdditionalTaxTotal = amounts.AdditionalTax;
        }

        RetentionTotal = retentionTotal;
        // Retention is the only amount subtracted. With a subtotal of 1000, charges of 0, tax of
        // 190, additional tax of 0 and retention of 25, the total is 1165.
        Total = Subtotal + ChargesTotal + TaxTotal + AdditionalTaxTotal - RetentionTotal;

        // The totals have already been written when this throws, so a failed call leaves them
        // changed while Settlement is still unset.
        if (Total <= 0)
            throw new DomainException("purchase_return.total", "El valor debe ser mayor que cero.");

        Settlement = settlement;
        // A cash session id is kept only for cash settlements; for the other methods it is dropped
        // even when one is passed.
        CashSessionId = settlement == PurchaseReturnSettlement.Cash ? cashSessionId : null;
        // A reference is stored for any settlement method whenever one is given, not only for
        // transfers.
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        AuthorizedById = authorizedById;
    }
}
