using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// The balance starts at the issued amount and changes only through Redeem, Credit and Deactivate.
/// </summary>
public class GiftCard : Entity
{
    private GiftCard() { Code = string.Empty; }

    public GiftCard(string code, GiftCardKind kind, decimal amount, DateOnly? expiresOn, Guid? customerId, DateTime issuedUtc)
    {
        // Length is counted after trimming: "  AB12C  " has 5 characters and is rejected.
        if (string.IsNullOrWhiteSpace(code) || code.Trim().Length < 6)
            throw new DomainException("giftcard.code", "El código debe tener al menos 6 caracteres.");
        if (amount <= 0) throw new DomainException("giftcard.amount", "El valor debe ser mayor que cero.");
        // The code is stored trimmed and upper-cased, and the balance starts equal to the initial
        // amount.
        Code = code.Trim().ToUpperInvariant(); Kind = kind; InitialAmount = Balance = amount;
        ExpiresOn = expiresOn; CustomerId = customerId; IssuedUtc = issuedUtc; IsActive = true;
    }

    public string Code { get; private set; }
    public GiftCardKind Kind { get; private set; }
    public decimal InitialAmount { get; private set; }
    public decimal Balance { get; private set; }
    public DateOnly? ExpiresOn { get; private set; }
    public Guid? CustomerId { get; private set; }
    public DateTime IssuedUtc { get; private set; }
    public bool IsActive { get; private set; }

    public void Redeem(decimal amount, DateOnly today)
    {
        if (!IsActive) throw new DomainException("giftcard.inactive", $"La tarjeta {Code} está anulada.");
        // Expiry is inclusive: a card expiring on the 10th can still be redeemed on the 10th and
        // fails on the 11th.
        if (ExpiresOn is { } exp && today > exp) throw new DomainException("giftcard.expired", $"La tarjeta {Code} venció el {exp:dd/MM/yyyy}.");
        if (amount <= 0) throw new DomainException("giftcard.amount", "El valor debe ser mayor que cero.");
        // Redeeming the whole balance is allowed and leaves it at zero.
        if (amount > Balance) throw new DomainException("giftcard.balance", $"Saldo insuficiente: la tarjeta {Code} tiene {Balance:N0}.");
        Balance -= amount;
    }

    public void Credit(decimal amount)
    {
        if (amount <= 0) throw new DomainException("giftcard.amount", "El valor debe ser mayor que cero.");
        // A voucher can only be credited back up to its initial amount. Issued at 100 and redeemed
        // by 40, a credit of 40 returns it to 100, while a credit of 41 throws. Gift cards have no
        // such cap.
        if (Kind == GiftCardKind.Voucher && Balance + amount > InitialAmount)
            throw new DomainException("giftcard.voucher_reload", "Un bono no se recarga.");
        Balance += amount;
    }

    /// <summary>Desactiva la tarjeta y deja el saldo en cero — el monto perdido queda en <see cref="ForfeitedAmount"/>.</summary>
    public DateTime? DeactivatedUtc { get; private set; }
    public decimal ForfeitedAmount { get; private set; }

    public void Deactivate(DateTime nowUtc)
    {
        if (!IsActive) throw new DomainException("giftcard.inactive", $"La tarjeta {Code} ya está desactivada.");
        IsActive = false;
        DeactivatedUtc = nowUtc;
        // The lost balance is kept in ForfeitedAmount before the balance is zeroed, and
        // deactivating an already inactive card throws.
        ForfeitedAmount = Balance;
        Balance = 0;
    }
}

/// <summary>Cada movimiento de una tarjeta — la venta, la anulación y la desactivación dejan su huella; el saldo no se recalcula.</summary>
public class GiftCardMovement : Entity, IImmutableDocument
{
    private GiftCardMovement() { Document = string.Empty; }
    public GiftCardMovement(Guid giftCardId, DateTime occurredUtc, decimal amount, decimal balanceAfter, string document, Guid userId)
    {
        GiftCardId = giftCardId; OccurredUtc = occurredUtc; Amount = amount;
        BalanceAfter = balanceAfter; Document = document; UserId = userId;
    }
    public Guid GiftCardId { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public decimal Amount { get; private set; }
    public decimal BalanceAfter { get; private set; }
    public string Document { get; private set; }
    public Guid UserId { get; private set; }
}

/// <summary>
/// Un asiento de la cuenta por cobrar de un cliente — una venta que no se pagó entera, un cobro que abona, una
/// cuota cancelada o un ajuste. Son inmutables: la deuda son los asientos, no un campo que se edite, y no se borran — un error se anula con otro asiento.
/// </summary>
public class AccountEntry : Entity, IImmutableDocument
{
    private AccountEntry() { Document = string.Empty; }

    public AccountEntry(Guid customerId, DateTime occurredUtc, AccountEntryKind kind, decimal amount,
        string document, Guid? documentId, DateOnly? dueOn, Guid userId)
    {
        // Amount is always positive, and its direction comes from Kind through Signed. A charge of
        // 100 and a payment of 30 add up to a debt of 70.
        if (amount <= 0) throw new DomainException("account.amount", "El valor debe ser mayor que cero.");
        CustomerId = customerId; OccurredUtc = occurredUtc; Kind = kind; Amount = amount;
        Document = document; DocumentId = documentId; DueOn = dueOn; UserId = userId;
    }

    public Guid CustomerId { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public AccountEntryKind Kind { get; private set; }
    public decimal Amount { get; private set; }
    public string Document { get; private set; }
    public Guid? DocumentId { get; private set; }
    public DateOnly? DueOn { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>La parte del asiento que suma a la deuda — el cargo y la anulación de un cobro suman; lo demás resta.</summary>
    public decimal Signed => Kind is AccountEntryKind.Charge or AccountEntryKind.PaymentReversal ? Amount : -Amount;
}
