using Lanverex.Domain.Common;

namespace Lanverex.Domain.Catalog;

/// <summary>A named set of prices, optionally limited to a branch and a minimum quantity.</summary>
public class PriceList : Entity
{
    private PriceList()
    {
        Name = string.Empty;
    }

    public PriceList(string name)
    {
        Name = string.Empty;
        // Goes through Update so a new list gets the same name check and uppercasing, and starts
        // active with no minimum quantity.
        Update(name, true);
    }

    public string Name { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>The quantity from which the list applies; null when it always applies.</summary>
    public decimal? MinQuantity { get; private set; }

    public void Update(string name, bool isActive, decimal? minQuantity = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new DomainException("pricelist.name_required", "La lista de precios necesita un nombre.");

        // Null passes this pattern, so only an explicit zero or negative minimum is refused.
        if (minQuantity is <= 0)
            throw new DomainException("pricelist.min_quantity", "La cantidad desde la que aplica debe ser mayor que cero.");

        Name = Names.Upper(name);
        IsActive = isActive;
        MinQuantity = minQuantity;
    }

    /// <summary>The branch the list is limited to; null for every branch.</summary>
    public Guid? BranchId { get; private set; }

    /// <summary>
    /// An empty Guid is stored as null, which means every branch.
    /// </summary>
    public void SetBranch(Guid? branchId) => BranchId = branchId == Guid.Empty ? null : branchId;

    /// <summary>
    /// A null argument matches every list, and so does a list with no branch.
    /// </summary>
    public bool AppliesIn(Guid? branchId) => BranchId is null || branchId is null || BranchId == branchId;

    public Guid? RateTypeId { get; private set; }

    public void SetRateType(Guid? rateTypeId) => RateTypeId = rateTypeId == Guid.Empty ? null : rateTypeId;
}
