using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain;
using Lanverex.Domain.Catalog;

namespace Lanverex.Application.Retail;

public sealed partial class CatalogService
{
    public async Task<IReadOnlyList<PosProductDto>> SearchAsync(string? text, string? mode = null,
        int take = 20, Guid? categoryId = null, Guid? registerId = null, CancellationToken ct = default)
    {
        var q = store.ReadOnly<Product>().Where(p => p.IsActive);
        if (categoryId is { } catId)
            q = q.Where(p => p.CategoryId == catId && p.ParentId == null); // top-level parent rows only; variants live under them
        // Null or blank text applies no search filter.
        if (!string.IsNullOrWhiteSpace(text))
        {
            var s = text.Trim();
            switch (mode)
            {
                case "broad":
                {
                    // Multi-word broad search: each token narrows the query, so typed words match
                    // regardless of order. Capped at 6 tokens.
                    var tokens = s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(6);
                    foreach (var token in tokens)
                        q = await NameOrCodeAsync(q, token, ct);
                    break;
                }
                case "exact":
                {
                    // Full code, barcode owners, or name prefix when a search key exists; otherwise code,
                    // any barcode, any presentation barcode, or name prefix.
                    var upper = s.ToUpperInvariant();
                    var exactKey = await store.SearchKeyAsync(s, ct);
                    if (exactKey is not null)
                    {
                        var owners = await BarcodeOwnersAsync(s, ct);
                        // Code is compared upper-cased, barcodes as typed, the name prefix on its
                        // folded key.
                        q = q.Where(p => p.Code == upper
                                         || owners.Contains(p.Id)
                                         || p.NameKey.StartsWith(exactKey));
                    }
                    else q = q.Where(p => p.Code == upper
                                          || p.Barcodes.Any(b => b.Code == s)
                                          || p.Presentations.Any(x => x.Barcode == s)
                                          || p.Name.StartsWith(s));
                    break;
                }
                // Any other mode, including null, uses the simple name/code match.
                default:
                    q = await NameOrCodeAsync(q, s, ct);
                    break;
            }
        }

        // Take is clamped to 1..100, so 0 yields one row and 500 yields 100. Ordering by name
        // comes before Take, so the cut is alphabetical.
        var rows = await store.ListAsync(q.OrderBy(p => p.Name).Take(Math.Clamp(take, 1, 100)), ct);
        var list = rows.ToList();

        // A non-empty term that hit variant rows: bring in the active parents of the matched variants.
        if (!string.IsNullOrWhiteSpace(text) && list.Any(p => p.ParentId != null))
        {
            var s = text.Trim();
            var owners = await BarcodeOwnersAsync(s, ct);
            // Only variants hit by barcode or by a code equal to the trimmed text contribute
            // parents. Variants matched by name stay as they are.
            var parentIds = list
                .Where(p => p.ParentId != null && (owners.Contains(p.Id) || p.Code == s))
                .Select(p => p.ParentId!.Value)
                .Distinct().ToList();
            var parents = await store.ListAsync(store.ReadOnly<Product>()
                    .Where(p => parentIds.Contains(p.Id) && p.IsActive),
                ct);
            // Variants whose parent was collected are swapped for that parent. DistinctBy keeps
            // one row when the parent was already listed. The merged list is re-sorted by name and
            // never grows past the rows fetched.
            list = list
                .Where(p => p.ParentId == null || !parentIds.Contains(p.ParentId.Value))
                .Concat(parents)
                .DistinctBy(p => p.Id)
                .OrderBy(p => p.Name)
                .ToList();
        }

        return await ToPosDtosAsync(list, ct, registerId);
    }
}
