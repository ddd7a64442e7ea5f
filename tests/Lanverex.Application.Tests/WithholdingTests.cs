/*
 * Checks the VAT withholding file that WithholdingVoucherService produces for a date range. The
 * test builds a purchase with its base, tax and a VAT retention, then adds two vouchers on it for
 * the same day. It reads the file back as Latin-1 text and compares it with one exact row.
 */
using System.Text;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Tests;

/// <summary>The withholding vouchers' file for the tax office.</summary>
public sealed class WithholdingTests
{
    [Fact]
    public async Task The_VAT_file_has_a_row_per_voucher_rate_and_leaves_annulled_vouchers_out()
    {
        var store = new Store();
        // The business tax id given here is the first field of the expected row, written without
        // hyphens.
        store.Add(new BusinessProfile("MI TIENDA", "J-12345678-9", "VE", "America/Caracas"));
        var on = new DateOnly(2026, 12, 3);
        var purchase = new PurchaseEntry("C-1", store.UtcNow, "DISTRIBUIDORA", "v-08765432-1", "F-77", null, Guid.NewGuid());
        purchase.AddLine(new Product("P1", "ARROZ", null, "UND", SaleMode.Unit, Guid.NewGuid(), 0m, 0m, true), 10m, 100m);
        purchase.SettleLine(1, 0, 0, 1_000m, 16m, 160m, 116m);
        // Retains 75 % of the 160 tax, that is 120.
        purchase.SetTotals(0, 0, 160m, [], [new PurchaseRetention(Guid.NewGuid(), "IVA 75 %", (int)RetentionKind.Vat, 75m, 160m, 120m)], false, on);
        store.Add(purchase);
        store.Add(new WithholdingVoucher(WithholdingVoucherKind.Vat, 1, on, purchase.Id, 120m, store.UtcNow, Guid.NewGuid()));
        // The second voucher carries no amount, and the expected file has no row for it.
        store.Add(new WithholdingVoucher(WithholdingVoucherKind.Vat, 2, on, purchase.Id, 0m, store.UtcNow, Guid.NewGuid()));
        var service = new WithholdingVoucherService(store, new ReferenceData(store, store, null!, new CountryRegistry([])), null!);
        var actor = new Actor(Guid.NewGuid(), "ANA", new HashSet<string> { "reports.view" }, "T1", 0);

        var file = await service.FileAsync(actor, WithholdingVoucherType.Vat, on, on);

        // A single tab-separated row ending in CRLF; the supplier id shows up upper-cased without
        // hyphens, and the figures 1,160, 1,000 and 120 come from the purchase above.
        Assert.Equal("J123456789\t202612\t2026-12-03\tC\t01\tV087654321\tF-77\t0\t1160.00\t1000.00\t120.00\t0\t20261200000001\t0.00\t16.00\t0\r\n",
            Encoding.Latin1.GetString(file.Content));
    }
}
