using Lanverex.Application.Fiscal;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;

namespace Lanverex.Application.Tests;

public class FiscalTests
{
    [Theory]
    [InlineData(FiscalProvider.Taxxa, 3)]
    [InlineData(FiscalProvider.Simulator, 0)]
    public void The_dian_precheck_asks_a_real_provider_for_the_business_data(FiscalProvider provider, int problems)
    {
        var business = new BusinessProfile("MI TIENDA", "", "CO", "America/Bogota");
        var buyer = new FiscalIssuer.Party(13, FiscalIssuer.FinalConsumerDocument, "CONSUMIDOR FINAL", null);

        Assert.Equal(problems, FiscalIssuer.Problems(buyer, business, provider).Count);
    }
}
