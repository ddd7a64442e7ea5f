using Lanverex.Domain.Common;

namespace Lanverex.Domain.Currencies;

/// <summary>
/// Una moneda de referencia declarada por el negocio. Cada una lleva un código estable para
/// que la tasa y la factura puedan volver a leerla aunque el nombre local cambie.
/// </summary>
public class Currency : Entity, IDeletable
{
    // Para Dapper

#pragma warning disable CS8618
    private Currency() { Name = Symbol = Code = string.Empty; }
#pragma warning restore CS8618

    public Currency(string code, string name, string symbol, int decimals)
    {
        // Placeholders for the non-nullable strings before Update assigns them.
        Name = Symbol = Code = string.Empty;
        // A new currency always starts active.
        Update(code, name, symbol, decimals, true);
    }

    /// <summary>Código ISO 4217 de tres letras, por ejemplo USD.</summary>
    public string Code { get; private set; }

    public string Name { get; private set; }
    public string Symbol { get; private set; }

    /// <summary>Cuántos decimales usa la moneda.</summary>
    public int Decimals { get; private set; }

    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void Update(string code, string? name, string? symbol, int decimals, bool isActive)
    {
        // Fields.Required caps the input at 3 characters. The next check then requires exactly
        // three ASCII letters, so "usd" is accepted and stored as "USD".
        var c = Fields.Required(code, "el código de la moneda", 3, "currency.code_required");
        var upper = c.ToUpperInvariant();
        if (upper.Length != 3 || !upper.All(char.IsAsciiLetterUpper))
            throw new DomainException("currency.code", "El código de la moneda son tres letras (ISO 4217), por ejemplo USD.");
        // The 0–4 range is the precision Round uses.
        if (decimals is < 0 or > 4)
            throw new DomainException("currency.decimals", "Una moneda lleva de 0 a 4 decimales.");

        Code = upper;
        Name = Fields.Required(name, "el nombre de la moneda", 60, "currency.name_required");
        Symbol = Fields.Required(symbol, "el símbolo de la moneda", 6, "currency.symbol_required");
        Decimals = decimals;
        IsActive = isActive;
    }

    /// <summary>Redondea a los decimales de la moneda.</summary>
    public decimal Round(decimal amount) => Math.Round(amount, Decimals, MidpointRounding.AwayFromZero);

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        // Restore clears only the deletion fields, so the currency stays inactive until Update
        // sets IsActive again.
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
