/*
 * Holds one social-security body the company pays employees through, tagged by kind, with a name,
 * an optional Nit and a PILA code. The public constructor and later edits both go through Update,
 * so every instance gets the same trimming and checks. Defaults builds a starter catalog with new
 * instances on every enumeration.
 */
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;

namespace Lanverex.Domain.Payroll;

/// <summary>An EPS, pension fund, cesantías fund, ARL or family-compensation fund the company
/// pays employees through.</summary>
public class SocialSecurityEntity : Entity
{
    /// <summary>
    /// Gives Name a non-null value when the entity is built without arguments.
    /// </summary>
    private SocialSecurityEntity() { Name = string.Empty; }

    public SocialSecurityEntity(SocialSecurityKind kind, string name, string? nit, string? pilaCode)
    {
        Kind = kind;
        // Update throws on a blank name, so a blank name makes construction fail.
        Name = string.Empty;
        // New entities always start active.
        Update(name, nit, pilaCode, true);
    }

    public SocialSecurityKind Kind { get; private set; }
    public string Name { get; private set; }
    public string? Nit { get; private set; }

    /// <summary>Code used in the PILA payment file, when known.</summary>
    public string? PilaCode { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>
    /// Replaces all four values at once. A blank nit or pilaCode is stored as null, never as an
    /// empty string.
    /// </summary>
    public void Update(string name, string? nit, string? pilaCode, bool isActive)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new DomainException("payroll.entity_name", "Indique el nombre de la entidad.");
        Name = name.Trim();
        Nit = string.IsNullOrWhiteSpace(nit) ? null : CustomerDocuments.Normalize(DocumentType.Nit, nit);
        // For example, " ab1 " is stored as "AB1".
        PilaCode = string.IsNullOrWhiteSpace(pilaCode) ? null : pilaCode.Trim().ToUpperInvariant();
        IsActive = isActive;
    }

    /// <summary>A starting catalog of the better-known entities of each kind. The user can edit
    /// them, add the rest and match the PILA codes.</summary>
    public static IEnumerable<SocialSecurityEntity> Defaults()
    {
        foreach (var n in new[] { "Nueva EPS", "EPS Sura", "Sanitas", "Salud Total", "Compensar EPS", "Famisanar", "Coosalud", "Mutual Ser", "Aliansalud", "SOS" })
            yield return new SocialSecurityEntity(SocialSecurityKind.Eps, n, null, null);
        foreach (var n in new[] { "Colpensiones", "Porvenir", "Protección", "Colfondos", "Skandia" })
            yield return new SocialSecurityEntity(SocialSecurityKind.Pension, n, null, null);
        // Porvenir, Protección, Colfondos and Skandia also appear under Pension, so each becomes a
        // separate entity with a different Kind.
        foreach (var n in new[] { "Porvenir", "Protección", "Colfondos", "Skandia", "Fondo Nacional del Ahorro" })
            yield return new SocialSecurityEntity(SocialSecurityKind.Severance, n, null, null);
        foreach (var n in new[] { "ARL Sura", "Positiva", "Colmena", "Bolívar", "Axa Colpatria", "Seguros del Estado" })
            yield return new SocialSecurityEntity(SocialSecurityKind.Arl, n, null, null);
        foreach (var n in new[] { "Compensar", "Cafam", "Colsubsidio", "Comfama", "Comfenalco", "Comfandi", "Cajacopi", "Comfacor" })
            yield return new SocialSecurityEntity(SocialSecurityKind.FamilyFund, n, null, null);
    }
}
