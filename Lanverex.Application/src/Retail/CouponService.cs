/*
 * Manages retail coupons for actors holding the "promotions.manage" permission. It lists coupons
 * that are not deleted, each with its redeemed total, and it creates or updates one coupon from a
 * request. All reads go through IDataStore queries. When saving, changes are staged and only
 * persist at the unit of work's SaveChangesAsync, after which the coupon's redemption total is
 * read back for the returned DTO.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed class CouponService(IDataStore data, IUnitOfWork uow)
{
    private readonly IDataStore store = data;

    private readonly IUnitOfWork unitOfWork = uow;

    /// <summary>
    /// Lists every coupon that has not been deleted, active ones first and then by code,
    /// with the total amount redeemed against each.
    /// </summary>
    public async Task<IReadOnlyList<CouponDto>> GetAsync(Actor actor,
        CancellationToken ct = default)
    {
        actor.Require("promotions.manage");

        List<Coupon> coupons = await store.ListAsync(
            store.Query<Coupon>().Where(c => c.DeletedUtc == null)
                .OrderByDescending(c => c.IsActive).ThenBy(c => c.Code), ct);

        // All totals come from one grouped query over the listed ids. Coupons with no redemptions
        // get no dictionary entry, so GetValueOrDefault below yields 0 for them.
        List<Guid> ids = [.. coupons.Select(c => c.Id)];
        var totals = (await store.ListAsync(
                store.Query<CouponRedemption>()
                    .Where(r => ids.Contains(r.CouponId))
                    .GroupBy(r => r.CouponId)
                    .Select(g => new { g.Key, Total = g.Sum(r => r.Amount) }), ct))
            .ToDictionary(x => x.Key, x => x.Total);

        return [.. coupons.Select(c => ToDto(c, totals.GetValueOrDefault(c.Id)))];
    }

    /// <summary>
    /// Creates a coupon, or updates one when <paramref name="id"/> is given.
    /// <para>Codes are upper-cased, and a code already used by another coupon that has
    /// not been deleted is rejected.</para></summary>
    public async Task<CouponDto> SaveAsync(Actor actor, Guid? id,
        SaveCouponRequest r, CancellationToken ct = default)
    {
        actor.Require("promotions.manage");

        // A null code becomes empty, and " sum10 " becomes "SUM10", so uniqueness is checked
        // case-insensitively.
        var code = (r.Code ?? "").Trim().ToUpperInvariant();

        // On create, id is null, so the id test excludes no coupon. On update, it excludes the
        // coupon itself, so keeping its own code is no conflict.
        bool taken = await store.AnyAsync<Coupon>(
            store.Query<Coupon>().Where(c => c.Code == code && c.Id != id
                && c.DeletedUtc == null), ct);
        if (taken)
        {
            throw AppException.Conflict("coupon.code_taken",
                $"Ya existe un cupón con el código {code}.");
        }

        Coupon coupon;
        if (id is null)
        {
            coupon = new Coupon(code, r.Name);
            store.Add(coupon);
        }
        else
        {
            coupon = await store.FirstOrDefaultAsync(
                store.Query<Coupon>().Where(c => c.Id == id), ct)
                ?? throw AppException.NotFound("coupon.not_found", "El cupón no existe.");
        }

        // Update runs for new and existing coupons alike, so the request's values replace whatever
        // the constructor set.
        coupon.Update(code, r.Name, (CouponKind)r.Kind, r.Value, r.MinPurchase,
            r.ValidFrom, r.ValidTo, r.MaxUses, r.MaxUsesPerCustomer, r.Stackable, r.IsActive);

        // If this throws, SaveChangesAsync is never reached and nothing staged here persists.
        IReadOnlyList<Guid> ids = await BranchScopes.RequireAsync(store, r.BranchIds, ct);
        coupon.SetBranches(ids);

        await unitOfWork.SaveChangesAsync(ct);

        // For a new coupon this list is empty and sums to 0.
        List<decimal> totals = await store.ListAsync(
            store.Query<CouponRedemption>().Where(x => x.CouponId == coupon.Id)
                .Select(x => x.Amount), ct);
        return ToDto(coupon, totals.Sum());
    }

    private static CouponDto ToDto(Coupon c, decimal total) => new(
        c.Id, c.Code, c.Name, (CouponType)c.Kind, c.Value, c.MinPurchase, c.ValidFrom, c.ValidTo,
        c.MaxUses, c.MaxUsesPerCustomer, c.Stackable, c.IsActive, c.Uses, total, c.Branches);
}
