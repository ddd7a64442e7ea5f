/*
 * Picks the price list a sale should use. A customer's own list is used when it exists and applies
 * at the register's branch; otherwise the branch's list is used.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using System.Linq.Expressions;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    /// <summary>Resolves the catalog for a sale: customer first, else register branch, else general.</summary>
    public async Task<Guid?> EffectivePriceListAsync(Guid? customerId, Guid? registerId, CancellationToken ct)
    {
        // An empty register id counts as no register, so no branch is looked up. A register that
        // isn't found also leaves branchId null.
        Guid? branchId = registerId is { } rid && rid != Guid.Empty
            ? (await referenceData.RegisterAsync(rid, ct))?.BranchId
            : null;

        if (customerId is { } cid)
        {
            Guid? fromCustomer = await store.FirstOrDefaultAsync(store.Query<Customer>()
                .Where(c => c.Id == cid).Select(c => c.PriceListId), ct);
            if (fromCustomer is { } lid)
            {
                PriceList? list = await store.FirstOrDefaultAsync(store.Query<PriceList>().Where(l => l.Id == lid), ct);
                // A missing list, or one that does not apply at this branch, falls through to the
                // branch's list instead of returning null.
                if (list is not null && list.AppliesIn(branchId))
                    return fromCustomer;
            }
        }

        if (branchId is { } bid)
        {
            // Yields null when the branch isn't found or has no list of its own.
            return await store.FirstOrDefaultAsync(store.Query<Branch>()
                .Where(b => b.Id == bid).Select(b => b.PriceListId), ct);
        }
        return null;
    }
}
