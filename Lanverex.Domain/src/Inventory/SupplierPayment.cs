using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Documento de pago a proveedores — igual a «Abonos a proveedores» de POSS.
///
/// Mete salidas de caja y baja la cartera. Es independiente de las compras: se
/// registra cuando se lo paga al proveedor, no cuando entra la mercancía.
/// </summary>
public class SupplierPayment : Entity, IImmutableDocument
{
    private SupplierPayment() { Number = MethodName = string.Empty; }

    public SupplierPayment(string number, DateTime occurredUtc, Guid supplierId, decimal amount,
        PaymentMethod method, string methodName, string? reference, string? notes,
        Guid? cashSessionId, Guid userId)
    {
        // Amount must be positive; a payment carries no sign of its own.
        if (amount <= 0)
            throw new DomainException("payable.amount", "El valor debe ser mayor que cero.");

        Number = number;
        OccurredUtc = occurredUtc;
        SupplierId = supplierId;
        Amount = amount;
        Method = method;
        // MethodName is kept as given next to Method, not derived from it here.
        MethodName = methodName;
        // Blank reference and notes are stored as null, otherwise trimmed.
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        CashSessionId = cashSessionId;
        UserId = userId;
    }

    public string Number { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public Guid SupplierId { get; private set; }
    public decimal Amount { get; private set; }

    public PaymentMethod Method { get; private set; }
    public string MethodName { get; private set; }
    public string? Reference { get; private set; }
    public string? Notes { get; private set; }

    /// <summary>
    /// Optional; null when the payment is not tied to a cash session.
    /// </summary>
    public Guid? CashSessionId { get; private set; }
    public Guid UserId { get; private set; }
}
