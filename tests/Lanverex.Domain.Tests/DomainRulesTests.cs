/*
 * Checks rules held by domain types: sale totals and discount sharing, sealing a sale, returns,
 * NIT check digits, tax rate kinds, foreign currency rounding, cash closes, control number lots
 * and integral salaries. Each test builds the type directly and checks its results, or the
 * DomainException code it raises.
 */
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;

namespace Lanverex.Domain.Tests;

public class DomainRulesTests
{
    private static readonly RoundingPolicy Pesos = new(0, MidpointRounding.AwayFromZero, 50m);
    /// <summary>
    /// Two decimals, halves rounded away from zero.
    /// </summary>
    private static readonly RoundingPolicy Cents = new(2, MidpointRounding.AwayFromZero, 0m);

    [Fact]
    public void Sale_totals_prorate_the_global_discount_then_split_tax_per_line()
    {
        // Gross is 2×1,190 + 1,000 + 2×1,100 = 5,580, and 10 % off gives 558, leaving 5,022.
        var result = SaleCalculator.Calculate(
        [
            new CalcLine(2, 1190m, Discount.None, 19m),
            new CalcLine(1, 1000m, Discount.None, 0m),
            new CalcLine(2, 1100m, Discount.None, 0m, LiquorTaxPerUnit: 50m),
        ], new Discount(DiscountKind.Percent, 10m), Pesos);

        Assert.Equal(5580m, result.Gross);
        Assert.Equal(558m, result.Discount);
        Assert.Equal(5022m, result.Total);
        // The first line's 2,380 takes a 238 share and leaves 2,142; with 19 % tax included that
        // is a base of 1,800 and tax of 342.
        Assert.Equal((238m, 2142m, 1800m, 342m), (result.Lines[0].TotalDiscountShare, result.Lines[0].Total, result.Lines[0].Base, result.Lines[0].Tax));
        // The third line's 2,200 takes a 220 share and leaves 1,980, of which 2×50 = 100 is liquor
        // tax and 1,880 is base.
        Assert.Equal((220m, 1980m, 100m, 1880m), (result.Lines[2].TotalDiscountShare, result.Lines[2].Total, result.Lines[2].LiquorTax, result.Lines[2].Base));
        Assert.Equal(result.Total, result.Base + result.Tax + result.LiquorTax);
    }

    [Fact]
    public void Sale_discount_rounding_residue_goes_to_the_first_largest_line()
    {
        var line = new CalcLine(1, 10m, Discount.None, 0m);
        // 10 over three lines of 10 is 3.33 each, 9.99 in all, so the leftover 0.01 goes to the
        // first line.
        var result = SaleCalculator.Calculate([line, line, line], new Discount(DiscountKind.Amount, 10m), Cents);

        Assert.Equal([3.34m, 3.33m, 3.33m], result.Lines.Select(l => l.TotalDiscountShare));
        Assert.Equal(20m, result.Total);
    }

    [Theory]
    [InlineData(DiscountKind.Percent, 101, "discount.percent_range")]
    [InlineData(DiscountKind.Amount, -1, "discount.negative")]
    public void Sale_refuses_a_bad_discount(DiscountKind kind, int value, string code)
    {
        // Line discounts are checked as well as the global one.
        var ex = Assert.Throws<DomainException>(() => SaleCalculator.Calculate(
            [new CalcLine(1, 100m, new Discount(kind, value), 19m)], Discount.None, Pesos));
        Assert.Equal(code, ex.Code);
    }

    [Fact]
    public void Sale_seals_with_its_line_totals_exactly_paid_and_is_then_immutable()
    {
        var tax = new TaxRate("01", "IVA 19 %", TaxKind.Iva, 19m);
        var product = new Product("P1", "café", null, "und", SaleMode.Unit, tax.Id, 1190m, 500m, trackStock: true);
        // Two units at 1,190 with 19 % tax included make 2,380: a base of 2,000 and tax of 380.
        var calc = SaleCalculator.Calculate([new CalcLine(2, 1190m, Discount.None, 19m)], Discount.None, Pesos);
        var sale = new Sale(SaleKind.Sale, "V-1", DateTime.UtcNow, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            "CAJERO", Guid.NewGuid(), "CLIENTE", "222222222222");
        sale.AddLine(product, tax, 2, 1190m, calc.Lines[0]);
        sale.SetSite(Guid.NewGuid(), null);

        sale.AddCashPayment(2000m, 2000m);
        // 2,000 paid against 2,380 due cannot seal.
        Assert.Equal("payment.mismatch", Assert.Throws<DomainException>(() => sale.Seal(null)).Code);
        // The second payment makes the amounts paid 2,000 + 380 = 2,380, matching the total.
        sale.AddCashPayment(380m, 400m);
        sale.Seal(null);

        Assert.Equal((2380m, 2000m, 380m), (sale.Total, sale.BaseTotal, sale.TaxTotal));
        // A sealed sale refuses any further payment.
        Assert.Equal("document.immutable", Assert.Throws<DomainException>(() => sale.AddCashPayment(1m, 1m)).Code);
    }

    [Fact]
    public void Return_needs_the_original_sale()
    {
        // A return built without an original sale is refused in the constructor.
        var ex = Assert.Throws<DomainException>(() => new Sale(SaleKind.Return, "D-1", DateTime.UtcNow,
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "CAJERO", Guid.NewGuid(), "CLIENTE", "123", reason: "roto"));
        Assert.Equal("return.original_required", ex.Code);
    }

    [Theory]
    [InlineData("900.123.456-8", "900123456", null)]
    [InlineData("900123456-7", null, "customer.nit_dv")]
    public void Nit_check_digit_is_verified(string typed, string? stored, string? error)
    {
        if (error is null)
            Assert.Equal(stored, CustomerDocuments.Normalize(DocumentType.Nit, typed));
        else
            Assert.Equal(error, Assert.Throws<DomainException>(() => CustomerDocuments.Normalize(DocumentType.Nit, typed)).Code);
    }

    [Theory]
    [InlineData(TaxKind.Iva, 19, null)]
    [InlineData(TaxKind.Inc, 8, null)]
    [InlineData(TaxKind.LiquorTax, 0, "tax.kind")]
    [InlineData(TaxKind.Exempt, 5, "tax.zero_required")]
    public void Tax_rate_takes_vat_and_consumption_kinds_only(TaxKind kind, int percent, string? error)
    {
        // Record.Exception gives null when the constructor succeeds, so a null error means the
        // rate was accepted.
        var ex = Record.Exception(() => new TaxRate("T", "Tarifa", kind, percent));
        Assert.Equal(error, (ex as DomainException)?.Code);
    }

    [Fact]
    public void Foreign_currency_due_rounds_up_so_the_debt_is_never_undercharged()
    {
        // 100,100 / 3,950 = 25.341…; the amount due rounds up to 25.35, while converting from the
        // legal currency gives 25.34.
        Assert.Equal(25.35m, CurrencyMath.DueIn(100_100m, 3_950m, 2));
        Assert.Equal(25.34m, CurrencyMath.FromLegal(100_100m, 3_950m, 2));
        // A zero rate is refused.
        Assert.Equal("rate.value", Assert.Throws<DomainException>(() => CurrencyMath.DueIn(0m, 0m, 2)).Code);
    }

    [Fact]
    public void A_close_refused_for_a_missing_rate_keeps_no_counts_so_the_retry_records_them_once()
    {
        var session = new CashSession(Guid.NewGuid(), Guid.NewGuid(), null, Guid.NewGuid(), "ANA", 0m, DateTime.UtcNow);
        var cash = new Dictionary<PaymentMethod, decimal> { [PaymentMethod.Cash] = 100m };

        // The foreign count makes this close fail; the session must not keep the cash count it was
        // given.
        Assert.Throws<DomainException>(() => session.Close(Guid.NewGuid(), "ANA", DateTime.UtcNow, cash, cash, null, null,
            [new ForeignCashCount("USD", 10m, 10m, 0m)]));
        // The retry without the foreign count records the cash count just once.
        session.Close(Guid.NewGuid(), "ANA", DateTime.UtcNow, cash, cash, null, null);

        Assert.Single(session.Counts);
    }

    [Fact]
    public void An_unused_control_number_lot_moved_to_a_new_start_hands_out_that_start()
    {
        var lot = new ControlNumberRange("A", 1, 500, "IMPRENTA", "", "PROV-1", new DateOnly(2026, 1, 1), null);

        // The start is moved to 100 before any number has been taken.
        lot.Update("A", 100, 500, "IMPRENTA", "", "PROV-1", new DateOnly(2026, 1, 1), null, true);

        // The first number handed out is the new start, padded to eight digits after the prefix.
        Assert.Equal("A00000100", lot.Take());
    }

    [Fact]
    public void An_integral_salary_of_thirteen_minimum_wages_is_lawful()
    {
        var data = new EmployeeData(13, "1020", "LUIS", "PÉREZ", "GERENCIA", new DateOnly(2025, 1, 1), ContractType.Indefinite, null,
            PayFrequency.Monthly, 13_000_000, true, null, null, null, null, null, null, null, 1, false, false,
            EmployeePayMethod.Cash, null, null, null, false, 0, 0, 0, null, null);

        // 13,000,000 against a minimum of 1,000,000 is exactly thirteen times and is accepted.
        Assert.True(new Employee(data, 1_000_000).IntegralSalary);
        // One unit less is refused.
        Assert.Equal("employee.integral", Assert.Throws<DomainException>(() => new Employee(data with { Salary = 12_999_999 }, 1_000_000)).Code);
    }
}
