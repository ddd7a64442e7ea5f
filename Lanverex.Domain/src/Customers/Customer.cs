using Lanverex.Domain.Common;

namespace Lanverex.Domain.Customers;

/// <summary>
/// Cliente del negocio.
/// </summary>
public class Customer : Entity, IDeletable
{
    public string NameKey { get; private set; } = string.Empty;
    public string DocumentKey { get; private set; } = string.Empty;
    /// <summary>
    /// Normalize skips the country rules for exactly this number, so the final consumer's document
    /// goes through the Colombian checks even when country rules are set.
    /// </summary>
    public const string FinalConsumerDocument = "222222222222";

    /// <summary>Los datos fiscales de la persona natural o jurídica.</summary>
    public TaxProfile Tax { get; private set; } = new();

    // Para Dapper
    private Customer()
    {
        DocumentNumber = Name = string.Empty;
    }

    public Customer(DocumentType documentType, string documentNumber, string name,
        string? email, string? phone, string? address)
    {
        // Placeholders so the non-nullable properties hold a value before Update runs; Update then
        // overwrites them or throws.
        DocumentNumber = Name = string.Empty;
        // Update runs while IsFinalConsumer is still false. The initializer in CreateFinalConsumer
        // sets the flag only after this constructor returns, and from then on Update throws for
        // that customer.
        Update(documentType, documentNumber, name, email, phone, address);
        IsActive = true;
    }

    public static Customer CreateFinalConsumer()
    {
        return new Customer(DocumentType.CedulaCiudadania, FinalConsumerDocument,
            "Consumidor final", null, null, null) { IsFinalConsumer = true };
    }

    public DocumentType DocumentType { get; private set; }
    public string DocumentNumber { get; private set; }
    public string Name { get; private set; }
    public string? Email { get; private set; }

    /// <summary>El teléfono celular del cliente. Obligatorio.</summary>
    public string? Phone { get; private set; }
    public string? EmailKey { get; private set; }
    public string? Address { get; private set; }
    public bool IsFinalConsumer { get; private set; }

    /// <summary>False cuando el cliente se borró o se suprimieron sus datos de contacto.</summary>
    public bool IsActive { get; private set; }

    // ---------------------------------------------------------------- Cliente mayorista

    public Guid? PriceListId { get; private set; }

    public void ClearPriceList() => PriceListId = null;

    /// <summary>Cupo de crédito del cliente.</summary>
    public decimal CreditLimit { get; private set; }

    /// <summary>Cupo sin tope.</summary>
    public bool UnlimitedCredit { get; private set; }

    /// <summary>Con cupo en cero no compra al crédito; con cupo ilimitado sí.</summary>
    public void SetCommercialTerms(Guid? priceListId, decimal creditLimit, bool unlimitedCredit = false)
    {
        // For the final consumer only the empty terms pass (no list, zero limit, not unlimited);
        // any other combination throws.
        if (IsFinalConsumer && (priceListId.HasValue || creditLimit != 0 || unlimitedCredit))
            throw new DomainException("customer.final_consumer",
                "El consumidor final no tiene lista de precios ni crédito.");

        if (creditLimit < 0)
            throw new DomainException("customer.credit_negative", "El cupo de crédito no puede ser negativo.");

        PriceListId = priceListId;
        CreditLimit = creditLimit;
        UnlimitedCredit = unlimitedCredit;
    }

    /// <summary>¿Puede tomar otra venta al crédito por esto, dado lo que ya debe?</summary>
    public bool CanOwe(decimal balance, decimal amount) =>
        !IsFinalConsumer && (UnlimitedCredit || balance + amount <= CreditLimit);

    /// <summary>El cupo que le queda libre; null si el cupo es ilimitado.</summary>
    public decimal? CreditAvailable(decimal balance) =>
        UnlimitedCredit ? null : Math.Max(0m, CreditLimit - balance);

    /// <summary>La Ley 1581 pide consentimiento expreso antes de tratar datos personales.</summary>
    public DateTime? DataConsentUtc { get; private set; }
    public bool DataConsent { get; private set; }

    public void SetConsent(bool granted, DateTime nowUtc)
    {
        // Ignored for the final consumer without an error, so it never records consent.
        if (IsFinalConsumer) return;
        DataConsent = granted;
        // Revoking clears the timestamp. Granting again overwrites it with the new time.
        DataConsentUtc = granted ? nowUtc : null;
    }

    /// <summary>Los puntos del programa de fidelización del negocio.</summary>
    public int LoyaltyPoints { get; private set; }

    public void EarnPoints(int points)
    {
        // Zero, negative or final-consumer input is ignored silently, unlike RedeemPoints, which
        // throws.
        if (points <= 0 || IsFinalConsumer) return;
        LoyaltyPoints += points;
    }

    public void RedeemPoints(int points, int minimum)
    {
        if (IsFinalConsumer)
            throw new DomainException("points.final_consumer",
                "Para pagar con puntos asigne el cliente a la venta.");

        if (points <= 0) throw new DomainException("points.amount", "Indique cuántos puntos usa.");
        // The minimum is checked against the balance held, not the amount asked. With a minimum of
        // 1,000 and a balance of 800, a 100-point payment fails here even though 100 ≤ 800.
        if (LoyaltyPoints < minimum)
            throw new DomainException("points.minimum",
                $"Se redime desde {minimum:N0} puntos; {Name} tiene {LoyaltyPoints:N0}.");

        if (points > LoyaltyPoints)
            throw new DomainException("points.balance",
                $"{Name} tiene {LoyaltyPoints:N0} puntos; este pago necesita {points:N0}.");

        LoyaltyPoints -= points;
    }

    /// <summary>Quita puntos sin bajar de cero; devuelve cuántos se quitaron.</summary>
    public int ReversePoints(int points)
    {
        // Negative input takes nothing. With a balance of 50, reversing 80 takes 50, leaves 0 and
        // returns 50.
        var taken = Math.Min(Math.Max(0, points), LoyaltyPoints);
        LoyaltyPoints -= taken;
        return taken;
    }

    /// <summary>
    /// Solo los datos que se pueden quitar. La identidad (tipo y número) queda: las ventas
    /// y las facturas la guardan.
    /// </summary>
    public void SuppressContactData()
    {
        if (IsFinalConsumer) return;
        // Name and document stay because sales and invoices keep them.
        Email = Phone = Address = null;
        DataConsent = false;
        DataConsentUtc = null;
        // DeletedUtc is left unset, so the customer stays listed but inactive.
        IsActive = false;
    }

    public void Update(DocumentType documentType, string documentNumber, string name,
        string? email, string? phone, string? address)
    {
        if (IsFinalConsumer)
            throw new DomainException("customer.final_consumer", "El consumidor final no se puede modificar.");

        // Every field is validated before anything is assigned, so a failing field leaves the
        // customer unchanged.
        var normalized = CustomerDocuments.Normalize(documentType, documentNumber);
        var clean = Fields.Required(name, "el nombre o razón social", 150, "customer.name_required");
        var mail = Emails.Normalize(email);
        var tel = Phones.Require(phone, "El teléfono");
        var site = Fields.Optional(address, "la dirección", 200);

        DocumentType = documentType;
        // The result is uppercased again, including when country rules did the normalizing.
        DocumentNumber = normalized.ToUpperInvariant();
        Name = Names.Upper(clean);
        Email = mail;
        Phone = tel;
        Address = site is null ? null : Names.Upper(site);
    }

    // ---------------------------------------------------------------- Borrado

    /// <summary>Sin fecha, el cliente se ve; con fecha, queda guardado y no se muestra.</summary>
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    /// <summary>
    /// Se suprimen los datos de contacto (correo, celular, dirección); el nombre y el número
    /// quedan, como en una factura de venta. Los puntos se pierden.
    /// </summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        if (IsFinalConsumer)
            throw new DomainException("customer.final_consumer", "El consumidor final no se puede eliminar.");

        SuppressContactData();
        // Points are zeroed here without any LoyaltyMovement being created.
        LoyaltyPoints = 0;
        IsActive = false;

        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    public void Restore()
    {
        // Restore brings back visibility and IsActive only. Suppressed contact data, lost points
        // and withdrawn consent stay as they were.
        DeletedUtc = null;
        DeletedById = null;
        IsActive = true;
    }
}
