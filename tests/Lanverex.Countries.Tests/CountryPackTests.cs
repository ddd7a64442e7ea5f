/*
 * Checks the country packs: Venezuelan RIF normalising and display, the seed data of the Venezuela
 * and Colombia packs, and CountryRegistry as built through dependency injection. The RIF cases
 * test normalising and display both ways, and invalid input is expected to raise DomainException.
 * The registry test registers both packs on a ServiceCollection and resolves the registry from it.
 */
using Lanverex.Contracts;
using Lanverex.Countries.Colombia;
using Lanverex.Countries.Venezuela;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Common;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverex.Countries.Tests;

public class CountryPackTests
{
    [Theory]
    [InlineData("g-20009997-6", "G200099976", "G-20009997-6")]
    [InlineData("J 12.345.678", "J123456784", "J-12345678-4")]
    [InlineData("V-5123456", "V051234568", "V-05123456-8")]
    public void Rif_is_stored_with_its_check_digit(string raw, string stored, string shown)
    {
        // Normalising makes the letter upper case, drops separators, pads the number to eight
        // digits and ends with the check digit.
        Assert.Equal(stored, Rif.Normalize(raw));
        // Display puts hyphens back around the eight-digit body.
        Assert.Equal(shown, Rif.Display(stored));
    }

    [Theory]
    [InlineData("G-20009997-5")]
    [InlineData("X-12345678")]
    [InlineData("J-123456789012")]
    public void Rif_with_a_wrong_check_digit_letter_or_length_is_refused(string raw) =>
        Assert.Throws<DomainException>(() => Rif.Normalize(raw));

    [Fact]
    public void Venezuela_charges_igtf_on_the_foreign_currency_methods_only()
    {
        var seeds = new VenezuelaPack().Seeds;

        Assert.Equal(3m, seeds.ForeignPaymentTaxPercent);
        // A method charges the foreign-payment tax exactly when it has a currency.
        Assert.All(seeds.PaymentMethods(), m => Assert.Equal(m.Currency is not null, m.ChargesIgtf));
        Assert.Contains(seeds.PaymentMethods(), m => m.Currency == "USD");
        Assert.Contains(seeds.PaymentMethods(), m => m.Currency is null);
    }

    [Fact]
    public void Colombia_seeds_the_puc_with_its_natures_and_shows_the_nit_check_digit()
    {
        var pack = new ColombiaPack();
        // ToDictionary throws on a repeated code, so this also requires the chart's account codes
        // to be unique.
        var accounts = pack.Seeds.ChartOfAccounts().ToDictionary(a => a.Code, a => a.Nature);

        Assert.Equal(AccountNature.Debit, accounts["110505"]);
        Assert.Equal(AccountNature.Credit, accounts["240805"]);
        Assert.Equal(AccountNature.Debit, accounts["417505"]);
        Assert.Contains(pack.Seeds.RateTypes(), t => t.Code == pack.Seeds.DefaultPriceRateType);
        // The stored NIT drops dots and the check digit; Display works the digit out again and
        // appends it.
        Assert.Equal("900123456", pack.TaxIds.NormalizeBusinessTaxId("900.123.456-8"));
        Assert.Equal("900123456-8", pack.TaxIds.Display("900123456"));
    }

    [Fact]
    public void Registry_holds_every_registered_pack_and_describes_its_party_documents()
    {
        var services = new ServiceCollection();
        // Each AddCountryPack call returns the collection, so the packs are registered one after
        // another.
        services.AddCountryPack<ColombiaPack>().AddCountryPack<VenezuelaPack>();
        var registry = services.BuildServiceProvider().GetRequiredService<CountryRegistry>();

        Assert.Equal(["CO", "VE"], registry.Options().Select(o => o.Code).Order());
        // Looking up " ve " finds the VE pack, so the code is trimmed and matched without regard
        // to case.
        var venezuela = CountryRegistry.Describe(registry.Get(" ve "));
        Assert.True(venezuela.FiscalPrinters);
        Assert.Contains(venezuela.PartyDocuments!, d => d.Type == CustomerDocType.Nit && d.Short == "RIF");
        Assert.Null(CountryRegistry.Describe(registry.Get("CO")).PartyDocuments);
        // A code with no registered pack is refused.
        Assert.Throws<DomainException>(() => registry.Get("PE"));
    }
}
