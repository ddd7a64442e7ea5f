using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Los medios de pago que el negocio acepta — no son un enum fijo: cada país y cada negocio llaman y ordenan los suyos a su manera.
/// Los de sistema (<see cref="IsSystem"/>) no se borran, pero sí se ocultan — la auto-detección depende de ellos.
/// </summary>
public class PaymentMethodConfig : Entity, IDeletable
{
    private PaymentMethodConfig() { Name = string.Empty; }

    public PaymentMethodConfig(string name, PaymentMethod kind, bool requiresReference, int sortOrder, bool isSystem = false)
    {
        Name = string.Empty;
        Kind = kind;
        IsSystem = isSystem;
        // The constructor goes through Update so the name rule lives in one place, and a new
        // method always starts active.
        Update(name, requiresReference, sortOrder, true);
    }

    public string Name { get; private set; }
    public PaymentMethod Kind { get; private set; }
    public bool RequiresReference { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }
    /// <summary>
    /// Deleting also sets IsActive to false, so a deleted method is never active.
    /// </summary>
    public void MarkDeleted(Guid userId, DateTime nowUtc) { IsActive = false; DeletedUtc = nowUtc; DeletedById = userId; }

    /// <summary>Los que trae el motor — se ocultan al inactivar, no se eliminan: la detección de tarjeta y de gift card dependen de ellos.</summary>
    public bool IsSystem { get; private set; }

    /// <summary>
    /// En qué moneda se cobra y se devuelve este medio — null, la moneda base del país. Un EUR en efectivo se recibe en euros:
    /// la caja cuadra en euros, no en la moneda local. Una tarjeta no acepta moneda — el datáfono está en moneda local.
    /// </summary>
    public string? Currency { get; private set; }
    public Guid? RateTypeId { get; private set; }

    public bool ChargesIgtf { get; private set; }

    /*
       La moneda son tres letras; sin moneda, o con un tipo de tasa vacío, el medio no lleva tipo de tasa.
    */
    public void SetCurrency(string? currency, Guid? rateTypeId, bool chargesIgtf)
    {
        // " usd " becomes "USD". Null, empty or whitespace means the base currency, and any code
        // not exactly three characters long, such as "US", throws.
        var code = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
        if (code is not null && code.Length != 3)
            throw new DomainException("currency.code", "El código de la moneda son tres letras, por ejemplo USD.");
        Currency = code;
        // The rate type is cleared when there is no currency or it is Guid.Empty, so a rate type
        // only exists alongside a currency.
        RateTypeId = code is null || rateTypeId == Guid.Empty ? null : rateTypeId;
        ChargesIgtf = chargesIgtf;
    }

    /*
       El logo del medio — Pago Móvil de cada banco, Zelle, Apple Pay. Una vez puesto queda
       settled — el negocio puede poner el suyo después.
    */
    public string? ImageFile { get; private set; }
    public bool LogoSettled { get; private set; }

    /// <summary>
    /// Setting an image always marks the logo settled, and nothing shown here clears that flag.
    /// </summary>
    public void SetImage(string fileName) { ImageFile = fileName; LogoSettled = true; }

    /// <summary>
    /// El QR de su cuenta — el Pago Móvil, el de Zelle. El cajero lo enseña al cerrar el cobro y el cliente lo lee
    /// desde su celular, así no hay que pedirle el teléfono ni el banco recién.
    /// </summary>
    public string? QrFile { get; private set; }

    public void SetQr(string fileName) => QrFile = fileName;

    /*
       El medio que sugiere el cobro electrónico, opcionalmente desde un valor mínimo de la venta.
    */
    public bool SuggestsElectronic { get; private set; }
    public decimal? ElectronicFromAmount { get; private set; }

    public void SetElectronicSuggestion(bool suggests, decimal? fromAmount)
    {
        // <0, no <=0: un valor mínimo en 0 es "sin mínimo", no un error.
        if (fromAmount < 0)
            throw new DomainException("paymethod.electronic_amount", "El valor mínimo no puede ser negativo.");
        SuggestsElectronic = suggests;
        ElectronicFromAmount = suggests && fromAmount > 0 ? fromAmount : null;   // y no el anterior: el mínimo no sobrevive a apagar el switch
    }

    /// <summary>El medio sugiere una venta de este valor — al cobrar, igual que la tarjeta por su red financiera.</summary>
    public bool SuggestsElectronicFor(decimal saleTotal) => SuggestsElectronic && saleTotal >= (ElectronicFromAmount ?? 0m);

    /*
       Los medios que trae el motor, la tarjeta ya con la sugerencia electrónica activa. El resto de los medios
       lo pone el administrador, con la etiqueta que su jurisdicción les da.
    */
    public static IReadOnlyList<PaymentMethodConfig> SystemDefaults() =>
    [
        new("Efectivo", PaymentMethod.Cash, false, 1, isSystem: true),
        WithElectronicSuggestion(new("Tarjeta", PaymentMethod.Card, false, 2, isSystem: true)),
        new("Tarjeta regalo", PaymentMethod.GiftCard, false, 7, isSystem: true),
        new("Bono", PaymentMethod.Voucher, false, 8, isSystem: true),
        new("Crédito cliente", PaymentMethod.CustomerCredit, false, 9, isSystem: true),
        new("Puntos", PaymentMethod.Points, false, 10, isSystem: true),
        new("Anticipo", PaymentMethod.Advance, false, 11, isSystem: true),
    ];

    /// <summary>
    /// No minimum is set, so the method suggests electronic payment for any sale total of zero or
    /// more.
    /// </summary>
    public static PaymentMethodConfig WithElectronicSuggestion(PaymentMethodConfig m) { m.SetElectronicSuggestion(true, null); return m; }

    public void Update(string name, bool requiresReference, int sortOrder, bool isActive)
    {
        // Whitespace-only names are rejected, and the stored name is trimmed.
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("paymethod.name_required", "El medio de pago necesita un nombre.");
        Name = name.Trim();
        RequiresReference = requiresReference;
        SortOrder = sortOrder;
        IsActive = isActive;
    }
}
