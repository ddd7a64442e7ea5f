/*
 * Defines a salesperson with a normalised code, name and document, restricted to a set of branches
 * stored as one comma-separated string in which null means every branch.
 */
using Lanverex.Domain.Common;

namespace Lanverex.Domain.Sales;

/// <summary>
/// Vendedor o asesor comercial que se asigna a una venta.
/// </summary>
public class Seller : Entity, IDeletable
{
    private Seller()
    {
        Code = Name = string.Empty;
    }

    public Seller(string code, string name, string? documentNumber, IEnumerable<Guid>? branchIds)
    {
        Code = Name = string.Empty;
        Update(code, name, documentNumber, branchIds, isActive: true);
    }

    public string Code { get; private set; }
    public string Name { get; private set; }
    public string? DocumentNumber { get; private set; }

    /// <summary>Sucursales en que trabaja, separadas por coma. Null = atiende todas las sucursales.</summary>
    public string? BranchIds { get; private set; }

    /// <summary>Sucursales en las que trabaja; vacío = todas.</summary>
    public IReadOnlyList<Guid> AllowedBranches =>
        (BranchIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList();

    /// <summary>Si el vendedor puede usarse en esta sucursal.</summary>
    public bool WorksAt(Guid branchId) => BranchIds is null || AllowedBranches.Contains(branchId);

    /// <summary>
    /// Drops empty GUIDs and duplicates, so the input A, empty, A stores just A; if nothing remains
    /// the value becomes null, which WorksAt treats as all branches, not none.
    /// </summary>
    public void SetBranches(IEnumerable<Guid>? branchIds)
    {
        var ids = branchIds?.Where(id => id != Guid.Empty).Distinct().ToList();
        BranchIds = ids is { Count: > 0 } ? string.Join(',', ids) : null;
    }
    public bool IsActive { get; private set; }
    public DateTime? DeletedUtc { get; private set; }
    public Guid? DeletedById { get; private set; }

    public void Update(string code, string name, string? documentNumber, IEnumerable<Guid>? branchIds, bool isActive)
    {
        var normalizedCode = (code ?? "").Trim().ToUpperInvariant();
        int len = normalizedCode.Length;
        // Example: " ab-1 " becomes "AB-1", four characters, and is accepted; "AB 1" fails because
        // the space is not a letter, digit or hyphen.
        if (len < 1 || len > 10 || normalizedCode.Any(c => !char.IsLetterOrDigit(c) && c != '-'))
            throw new DomainException("seller.code", "El código del vendedor lleva de 1 a 10 letras, números o guiones.");
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("seller.name", "Indique el nombre del vendedor.");
        // Punctuation is stripped before the length check, so "12.345.678-9" is stored as
        // "123456789"; a value made only of separators ends up empty and is stored as null.
        var doc = string.IsNullOrWhiteSpace(documentNumber) ? null : new string(documentNumber.Where(char.IsLetterOrDigit).ToArray());
        if (doc is not null && doc.Length > 20)
            throw new DomainException("seller.document", "El documento admite máximo 20 caracteres.");
        Code = normalizedCode;
        Name = Names.Upper(name);
        DocumentNumber = string.IsNullOrEmpty(doc) ? null : doc;
        // Branches are replaced on every update, so passing null or an empty list opens the seller
        // to all branches.
        SetBranches(branchIds);
        IsActive = isActive;
    }

    public void MarkDeleted(Guid userId, DateTime nowUtc)
    {
        IsActive = false;
        DeletedUtc = nowUtc;
        DeletedById = userId;
    }

    /// <summary>Restaura un vendedor que estaba en la papelera.</summary>
    public void Restore()
    {
        DeletedUtc = null;
        DeletedById = null;
    }
}
