using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Anticipo recibido de un cliente —o entregado a uno o a un proveedor— antes del documento que lo
/// liquidará. No es una venta: lleva su propio número. De él se recorta lo que se aplique, y cada
/// aplicación queda registrada aparte (<see cref="AdvanceApplication"/>).
/// </summary>
public class Advance : Entity, IImmutableDocument
{
    private Advance()
    {
        MethodName = UserName = PartyName = Number = string.Empty;
    }

    public Advance(string number, AdvanceParty party, Guid partyId, string partyName, string? partyDocument,
        DateTime occurredUtc, decimal amount, PaymentMethod method, string methodName, string? reference,
        string? note, Guid? cashSessionId, Guid? receiptId, Guid userId, string userName)
    {
        // Zero and negative amounts are rejected; direction comes from Party, not from the sign.
        if (amount <= 0) throw new DomainException("advance.amount", "El valor del anticipo debe ser mayor que cero.");
        // Any PaymentMethod outside these four is rejected, whatever the method name says.
        if (method is not (PaymentMethod.Cash or PaymentMethod.Card or PaymentMethod.Transfer or PaymentMethod.Other))
            throw new DomainException("advance.method", "El anticipo se recibe o se entrega en efectivo, tarjeta o transferencia.");

        Number = number;
        Party = party;
        PartyId = partyId;
        PartyName = partyName;
        PartyDocument = string.IsNullOrWhiteSpace(partyDocument) ? null : partyDocument.Trim();
        OccurredUtc = occurredUtc;
        Amount = amount;
        Method = method;
        MethodName = methodName;
        Reference = string.IsNullOrWhiteSpace(reference) ? null : reference.Trim();
        // Trimming happens before the cut. For example, a 250-character note keeps its first 200
        // characters after trimming, and a blank note becomes null.
        Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim() is { Length: > 200 } n ? n[..200] : note.Trim();
        CashSessionId = cashSessionId;
        ReceiptId = receiptId;
        UserId = userId;
        UserName = userName;
    }

    /// <summary>Correlativo propio de la numeración de anticipos.</summary>
    public string Number { get; private set; }
    /// <summary>De quién se recibe o a quién se entrega.</summary>
    public AdvanceParty Party { get; private set; }
    /// <summary>
    /// PartyId is not checked against Party; the two are stored as given.
    /// </summary>
    public Guid PartyId { get; private set; }
    /// <summary>Nombre y documento se copian al anticipo: el comprobante no cambia aunque el maestro lo
    /// haga después.</summary>
    public string PartyName { get; private set; }
    public string? PartyDocument { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public decimal Amount { get; private set; }
    /// <summary>Forma de pago: efectivo, tarjeta, transferencia u otra.</summary>
    public PaymentMethod Method { get; private set; }
    public string MethodName { get; private set; }
    public string? Reference { get; private set; }
    /// <summary>Nota, recortada a 200 caracteres.</summary>
    public string? Note { get; private set; }
    /// <summary>Sesión de caja a la que entró el valor; nula si no había una.</summary>
    public Guid? CashSessionId { get; private set; }
    /// <summary>Comprobante impreso del anticipo; nulo si no lo tiene.</summary>
    public Guid? ReceiptId { get; private set; }
    public Guid UserId { get; private set; }
    public string UserName { get; private set; }
}

/// <summary>Aplicación de un anticipo a un documento: una fila por cada una, que es lo que recorta la
/// disponibilidad del anticipo.</summary>
public class AdvanceApplication : Entity, IImmutableDocument
{
    private AdvanceApplication()
    {
        AdvanceNumber = PartyName = TargetNumber = string.Empty;
    }

    public AdvanceApplication(Advance advance, DateTime occurredUtc, decimal amount, AdvanceUse use,
        Guid? targetId, string targetNumber, Guid userId)
    {
        // Each application must be positive. This constructor does not compare the amount with
        // what remains on the advance.
        if (amount <= 0) throw new DomainException("advance.apply_amount", "El valor a aplicar debe ser mayor que cero.");

        // Number and party data are copied from the advance, so the row reads the same even
        // without loading it.
        AdvanceId = advance.Id;
        AdvanceNumber = advance.Number;
        Party = advance.Party;
        PartyId = advance.PartyId;
        PartyName = advance.PartyName;
        PartyDocument = advance.PartyDocument;
        OccurredUtc = occurredUtc;
        Amount = amount;
        Use = use;
        TargetId = targetId;
        TargetNumber = targetNumber;
        UserId = userId;
    }

    public Guid AdvanceId { get; private set; }
    /// <summary>Se copia del anticipo al crearse.</summary>
    public string AdvanceNumber { get; private set; }
    /// <summary>De quién era el anticipo, copiado de él.</summary>
    public AdvanceParty Party { get; private set; }
    public Guid PartyId { get; private set; }
    public string PartyName { get; private set; }
    public string? PartyDocument { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public decimal Amount { get; private set; }
    public AdvanceUse Use { get; private set; }
    public Guid? TargetId { get; private set; }
    public string TargetNumber { get; private set; }
    public Guid UserId { get; private set; }
}
