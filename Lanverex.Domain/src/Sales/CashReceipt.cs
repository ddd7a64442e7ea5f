/*
 * Records money received into a cash session for a purpose such as an account or layaway payment,
 * checking amount, method and cash handed over once in the constructor; all stored values have
 * private setters, and only AttachTarget changes one afterwards.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Recibo de caja: abonos de cartera, abonos de apartado e ingresos varios.
/// </summary>
public class CashReceipt : Entity, IImmutableDocument
{
    private CashReceipt()
    {
        Number = MethodName = UserName = string.Empty;
    }

    public CashReceipt(
        string number, Guid cashSessionId, Guid branchId, DateTime issuedUtc,
        ReceiptPurpose purpose, Guid? customerId, Guid? targetId, string? targetNumber,
        PaymentMethod method, string methodName, decimal amount, decimal tendered,
        string? reference, Guid userId, string userName, string? note = null)
    {
        if (amount <= 0) throw new DomainException("receipt.amount", "El valor debe ser mayor que cero.");
        // Warranty, credit, layaway and pay-later methods are refused, so only the remaining
        // payment methods can fund a receipt.
        if (method is PaymentMethod.Warranty or PaymentMethod.Credit or PaymentMethod.Layaway or PaymentMethod.PayLater)
            throw new DomainException("receipt.method", "Los abonos se reciben en efectivo, tarjeta o transferencia.");
        // Only cash is checked against what was handed over; a cash payment with less handed over
        // than the amount fails here.
        if (method == PaymentMethod.Cash && tendered < amount)
            throw new DomainException("payment.tendered_short", "El efectivo recibido es menor que el abono.");
        Number = number;
        CashSessionId = cashSessionId;
        BranchId = branchId;
        IssuedUtc = issuedUtc;
        Purpose = purpose;
        CustomerId = customerId;
        TargetId = targetId;
        TargetNumber = targetNumber;
        Method = method;
        MethodName = methodName;
        Amount = amount;
        // The handed-over amount is kept only for cash; for other methods it is forced to equal
        // the amount, so Change is zero. Example: a cash payment of 30,000 with 50,000 handed over
        // gives Change 20,000.
        Tendered = method == PaymentMethod.Cash ? tendered : amount;
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        // The note is trimmed and cut to its first 200 characters; a blank note becomes null.
        Note = string.IsNullOrWhiteSpace(note) ? null : (note.Trim().Length > 200 ? note.Trim()[..200] : note.Trim());
        UserId = userId;
        UserName = userName;
    }

    public string Number { get; private set; }
    public Guid CashSessionId { get; private set; }
    public Guid BranchId { get; private set; }
    public DateTime IssuedUtc { get; private set; }
    public ReceiptPurpose Purpose { get; private set; }
    public Guid? CustomerId { get; private set; }
    /// <summary>Cartera o apartado al que se le aplica el abono.</summary>
    public Guid? TargetId { get; private set; }
    /// <summary>Points a receipt created before its target (a gift card) at it, before it is saved.</summary>
    public void AttachTarget(Guid targetId) => TargetId = targetId;
    public string? TargetNumber { get; private set; }
    public PaymentMethod Method { get; private set; }
    public string MethodName { get; private set; }
    public decimal Amount { get; private set; }
    /// <summary>Lo que entregó el cliente; el vuelto queda fuera de la caja.</summary>
    public decimal Tendered { get; private set; }
    /// <summary>
    /// Computed on each read and not stored; it is zero for non-cash receipts and never negative
    /// for cash, because the constructor rejects short cash.
    /// </summary>
    public decimal Change => Tendered - Amount;
    public string? Reference { get; private set; }
    public string? Note { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
}
