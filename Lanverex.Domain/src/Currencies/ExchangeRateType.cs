using Lanverex.Domain.Common;

namespace Lanverex.Domain.Currencies;

/// <summary>
/// Un tipo de cambio con nombre propio, oficial o de mercado, ligado a una moneda.
/// </summary>
public class ExchangeRateType : Entity, IDeletable
{
    // Para Dapper

#pragma warning disable CS8618
    private ExchangeRateType() { Name = CurrencyCode = Code = string.Empty; }
#pragma warning restore CS8618

    public ExchangeRateType(string code, string name, string currencyCode,
        ExchangeRateSource source, bool isOfficial)
    {
        // Placeholders for the non-nullable strings before Update assigns them.
        Name = CurrencyCode = Code = string.Empty;
        Update(code, name, currencyCode, source, isOfficial, true);
    }

    /// <summary>El código estable con que se nombra este tipo.</summary>
    public string Code { get; private set; }
    public string Name { get; private set; }

    /// <summary>Moneda a la que apunta la tasa: USD, EUR, VES, etc.</summary>
    public string CurrencyCode { get; private set; }

    public ExchangeRateSource Source { get; private set; }

    /// <summary>Marca el tipo de cambio oficial.</summary>
    public bool IsOfficial { get; private set; }
    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void Update(string? code, string? name, string? currencyCode,
        ExchangeRateSource source, bool isOfficial, bool isActive)
    {
        // A null result from Fields.Code turns into the required-code error.
        Code = Fields.Code(code, "el código de la tasa", 20)
            ?? throw new DomainException("rate_type.code_required", "La tasa necesita un código.");
        Name = Fields.Required(name, "el nombre de la tasa", 60, "rate_type.name_required");
        // The currency code is only required, capped at 3 characters and uppercased. There is no
        // letters-only check like the one in Currency.
        CurrencyCode = Fields.Required(currencyCode, "la moneda de la tasa", 3, "rate_type.currency_required").ToUpperInvariant();
        Source = source;
        IsOfficial = isOfficial;
        IsActive = isActive;
    }

    /// <summary>
    /// Changes only this type's flag.
    /// </summary>
    public void SetOfficial(bool official) => IsOfficial = official;

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        // Restore clears only the deletion fields, so the type stays inactive until Update sets
        // IsActive again.
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    public void Restore()
    {
        DeletedUtc = null;
        DeletedById = null;
    }
}
