/*
 * Reports how far a shop's setup has gone by reading the data store and the backup location. It
 * checks whether the business profile has an address, a phone and a tax id, and counts active
 * products, real sales (not returns), active users, purchase entries, payment methods with an
 * image and open cash sessions. It also sums the customer and supplier balances and checks whether
 * a backup location is configured. Each query is awaited in turn on the same store.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;

namespace Lanverex.Application.Retail;

/// <summary>Where a new shop is in its setup, for the first-run screen.</summary>
public sealed class OnboardingService(IDataStore data, IBackupLocation backupLocation)
{
    private readonly IDataStore _data = data;
    private readonly IBackupLocation _backupLocation = backupLocation;

    public async Task<OnboardingDto> GetAsync(CancellationToken ct = default)
    {
        var profile = await _data.FirstOrDefaultAsync(_data.Query<BusinessProfile>(), ct);
        // Identity counts as done only when a profile exists with an address, a phone and a
        // non-blank tax id.
        var identityDone = profile != null
            && profile.Address != null && profile.Phone != null
            && !string.IsNullOrWhiteSpace(profile.TaxId);
        // These are net balances across every account entry. A negative net means a credit in the
        // other direction, so the Math.Max calls below report it as 0: for example, -5000 becomes
        // 0.
        var receivables = (await _data.ListAsync(_data.Query<AccountEntry>(), ct)).Sum(e => e.Signed);
        var payables = (await _data.ListAsync(_data.Query<SupplierAccountEntry>(), ct)).Sum(e => e.Signed);

        return new OnboardingDto(identityDone,
            await _data.CountAsync(_data.Query<Product>().Where(p => p.IsActive), ct),
            await _data.CountAsync(_data.Query<Sale>().Where(s => s.Kind == SaleKind.Sale), ct),
            await _data.CountAsync(_data.Query<User>().Where(u => u.IsActive), ct),
            await _data.CountAsync(_data.Query<PurchaseEntry>(), ct),
            await _data.CountAsync(_data.Query<PaymentMethodConfig>().Where(m => m.ImageFile != null), ct),
            Math.Max(0, receivables),
            Math.Max(0, payables),
            await _data.CountAsync(_data.Query<CashSession>().Where(s => s.Status == CashSessionStatus.Open), ct),
            _backupLocation.Get().Configured);
    }
}
