/*
 * Builds a fixed, ordered table that pairs a Spanish display label with a getter and a setter for
 * one string property of AccountingAccountsDto, so code can walk every configurable account
 * without naming each property. The setters use a with-expression, so they never change the
 * instance they are given: each returns a copy with one property replaced. The class also holds a
 * culture and a JSON options instance as private statics. Every part of the partial class can use
 * them, and neither ever changes.
 */
using System.Globalization;
using System.Text.Json;
using Lanverex.Contracts;

namespace Lanverex.Application.Retail;

/// <summary>
/// Generates the accounting-integration export files for retail. Holds the labelled
/// list of configurable accounts with their getters and setters.
/// </summary>
public sealed partial class AccountingExportService
{
    /// <summary>
    /// Invariant culture makes number and date text independent of the server's regional settings.
    /// For example, the decimal 1234.5 formats as "1234.5" here but as "1234,5" under a
    /// Spanish-Colombian culture. Any file text built with it therefore stays the same whatever
    /// machine produces it.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Web defaults write property names in camelCase and match names case-insensitively when
    /// reading, and they accept numbers written as JSON strings. System.Text.Json caches type
    /// metadata per options instance, so keeping one static instance avoids rebuilding that cache
    /// on each call.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static readonly IReadOnlyList<(string Name, Func<AccountingAccountsDto, string> Get,
        Func<AccountingAccountsDto, string, AccountingAccountsDto> Set)> Fields =
    [
        ("Caja", a => a.Cash, (a, v) => a with { Cash = v }),
        ("Bancos", a => a.Banks, (a, v) => a with { Banks = v }),
        ("Clientes a crédito", a => a.CustomerCredit, (a, v) => a with { CustomerCredit = v }),
        ("Otros medios de pago", a => a.OtherPayments, (a, v) => a with { OtherPayments = v }),
        ("Ventas", a => a.Sales, (a, v) => a with { Sales = v }),
        ("Devoluciones", a => a.Returns, (a, v) => a with { Returns = v }),
        ("IVA generado", a => a.Vat, (a, v) => a with { Vat = v }),
        ("INC", a => a.Inc, (a, v) => a with { Inc = v }),
        ("Otros impuestos", a => a.OtherTaxes, (a, v) => a with { OtherTaxes = v }),
        ("Propinas", a => a.Tips, (a, v) => a with { Tips = v }),
        ("Ajuste al peso", a => a.Rounding, (a, v) => a with { Rounding = v }),
        ("Inventario", a => a.Inventory, (a, v) => a with { Inventory = v }),
        ("IVA descontable", a => a.VatDeductible, (a, v) => a with { VatDeductible = v }),
        ("Retención en la fuente", a => a.Retentions, (a, v) => a with { Retentions = v }),
        ("Proveedores", a => a.Suppliers, (a, v) => a with { Suppliers = v }),
        ("Faltantes de caja", a => a.CashShortage, (a, v) => a with { CashShortage = v }),
        ("Sobrantes de caja", a => a.CashSurplus, (a, v) => a with { CashSurplus = v }),
        ("Descuentos de proveedores", a => a.SupplierDiscounts, (a, v) => a with { SupplierDiscounts = v }),
        ("Costo de ventas", a => a.CostOfSales, (a, v) => a with { CostOfSales = v }),
        ("ReteIVA", a => a.RetentionVat, (a, v) => a with { RetentionVat = v }),
        ("ReteICA", a => a.RetentionIca, (a, v) => a with { RetentionIca = v }),
        ("Saldos iniciales", a => a.ManualDebtOffset, (a, v) => a with { ManualDebtOffset = v }),
        ("Gastos de caja", a => a.CashExpense, (a, v) => a with { CashExpense = v }),
        ("Entradas de efectivo", a => a.CashDeposit, (a, v) => a with { CashDeposit = v }),
        ("Apartados de clientes", a => a.LayawayAdvances, (a, v) => a with { LayawayAdvances = v }),
        ("Tarjetas regalo y bonos", a => a.GiftCards, (a, v) => a with { GiftCards = v }),
        ("Saldo a favor de clientes", a => a.StoreCredit, (a, v) => a with { StoreCredit = v }),
        ("Anticipos de clientes", a => a.CustomerAdvances, (a, v) => a with { CustomerAdvances = v }),
        ("Anticipos a proveedores", a => a.SupplierAdvances, (a, v) => a with { SupplierAdvances = v }),
        ("Aprovechamientos", a => a.Forfeitures, (a, v) => a with { Forfeitures = v }),
        ("Publicidad y promoción", a => a.Promotions, (a, v) => a with { Promotions = v }),
        ("Mermas de inventario", a => a.InventoryLoss, (a, v) => a with { InventoryLoss = v }),
        ("Sobrantes de inventario", a => a.InventorySurplus, (a, v) => a with { InventorySurplus = v }),
        ("Consumo interno", a => a.InternalUse, (a, v) => a with { InternalUse = v }),
        ("Mercancía prestada", a => a.LentGoods, (a, v) => a with { LentGoods = v }),
        ("Sueldos", a => a.PayrollSalaries, (a, v) => a with { PayrollSalaries = v }),
        ("Horas extras y recargos", a => a.PayrollOvertime, (a, v) => a with { PayrollOvertime = v }),
        ("Comisiones", a => a.PayrollCommissions, (a, v) => a with { PayrollCommissions = v }),
        ("Incapacidades", a => a.PayrollSickLeave, (a, v) => a with { PayrollSickLeave = v }),
        ("Auxilio de transporte", a => a.PayrollTransport, (a, v) => a with { PayrollTransport = v }),
        ("Bonificaciones", a => a.PayrollBonuses, (a, v) => a with { PayrollBonuses = v }),
        ("Indemnizaciones", a => a.PayrollIndemnity, (a, v) => a with { PayrollIndemnity = v }),
        ("Salud del empleador", a => a.PayrollEmployerHealth, (a, v) => a with { PayrollEmployerHealth = v }),
        ("Pensión del empleador", a => a.PayrollEmployerPension, (a, v) => a with { PayrollEmployerPension = v }),
        ("ARL", a => a.PayrollArl, (a, v) => a with { PayrollArl = v }),
        ("Caja de compensación", a => a.PayrollFamilyFund, (a, v) => a with { PayrollFamilyFund = v }),
        ("ICBF", a => a.PayrollIcbf, (a, v) => a with { PayrollIcbf = v }),
        ("SENA", a => a.PayrollSena, (a, v) => a with { PayrollSena = v }),
        ("Gasto de prima", a => a.PayrollPremiumExpense, (a, v) => a with { PayrollPremiumExpense = v }),
        ("Gasto de cesantías", a => a.PayrollSeveranceExpense, (a, v) => a with { PayrollSeveranceExpense = v }),
        ("Gasto de intereses sobre cesantías", a => a.PayrollInterestExpense, (a, v) => a with { PayrollInterestExpense = v }),
        ("Gasto de vacaciones", a => a.PayrollVacationExpense, (a, v) => a with { PayrollVacationExpense = v }),
        ("Prima por pagar", a => a.PayrollPremiumPayable, (a, v) => a with { PayrollPremiumPayable = v }),
        ("Cesantías por pagar", a => a.PayrollSeverancePayable, (a, v) => a with { PayrollSeverancePayable = v }),
        ("Intereses sobre cesantías por pagar", a => a.PayrollInterestPayable, (a, v) => a with { PayrollInterestPayable = v }),
        ("Vacaciones por pagar", a => a.PayrollVacationPayable, (a, v) => a with { PayrollVacationPayable = v }),
        ("Salarios por pagar", a => a.PayrollSalariesPayable, (a, v) => a with { PayrollSalariesPayable = v }),
        ("Salud por pagar", a => a.PayrollHealthPayable, (a, v) => a with { PayrollHealthPayable = v }),
        ("Pensión por pagar", a => a.PayrollPensionPayable, (a, v) => a with { PayrollPensionPayable = v }),
        ("ARL por pagar", a => a.PayrollArlPayable, (a, v) => a with { PayrollArlPayable = v }),
        ("Parafiscales por pagar", a => a.PayrollParafiscalPayable, (a, v) => a with { PayrollParafiscalPayable = v }),
        ("Retención en la fuente de nómina", a => a.PayrollWithholding, (a, v) => a with { PayrollWithholding = v }),
        ("Anticipos a trabajadores", a => a.PayrollAdvances, (a, v) => a with { PayrollAdvances = v }),
        ("Préstamos a trabajadores", a => a.PayrollLoans, (a, v) => a with { PayrollLoans = v }),
        ("Otros descuentos de nómina", a => a.PayrollOtherDeductions, (a, v) => a with { PayrollOtherDeductions = v }),
        ("Ingreso por impuesto a los licores (ICL)", a => a.LiquorTaxIncome, (a, v) => a with { LiquorTaxIncome = v }),
        ("Fletes que no van al costo", a => a.FreightExpense, (a, v) => a with { FreightExpense = v }),
        ("Puntos de clientes por redimir", a => a.LoyaltyPoints, (a, v) => a with { LoyaltyPoints = v }),
        ("Gasto por puntos de clientes", a => a.LoyaltyExpense, (a, v) => a with { LoyaltyExpense = v }),
        ("Tarjetas por cobrar (datáfono)", a => a.CardClearing, (a, v) => a with { CardClearing = v }),
        ("Comisión del datáfono", a => a.CardFees, (a, v) => a with { CardFees = v }),
        ("Retención en la fuente que le practican", a => a.RetentionSufferedSource, (a, v) => a with { RetentionSufferedSource = v }),
        ("ReteIVA que le practican", a => a.RetentionSufferedVat, (a, v) => a with { RetentionSufferedVat = v }),
        ("ReteICA que le practican", a => a.RetentionSufferedIca, (a, v) => a with { RetentionSufferedIca = v }),
        ("Autorretención (anticipo)", a => a.AutoRetentionAsset, (a, v) => a with { AutoRetentionAsset = v }),
        ("Autorretención por pagar", a => a.AutoRetentionPayable, (a, v) => a with { AutoRetentionPayable = v }),
        ("IVA de cortesías", a => a.CourtesyVat, (a, v) => a with { CourtesyVat = v }),
        ("IGTF por pagar", a => a.IgtfPayable, (a, v) => a with { IgtfPayable = v }),
        ("Caja en divisas", a => a.ForeignCash, (a, v) => a with { ForeignCash = v }),
        ("Bancos en divisas", a => a.ForeignBanks, (a, v) => a with { ForeignBanks = v }),
    ];
}
