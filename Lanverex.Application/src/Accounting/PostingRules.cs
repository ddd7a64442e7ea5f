using System.Text.Json;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Accounting;

/// <summary>Las reglas de causación (Plan Único de Cuentas).
/// Cada operación se convierte en las líneas de un <b>comprobante</b>, cada una con
/// su cuenta del puc y su tercero.</summary>
public static class PostingRules
{
    /// <summary>
    /// Web defaults match property names case-insensitively and expect camelCase.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Los terceros oficiales, con su NIT: a ellos van la autorretención, la
    /// retención de la nómina y los aportes parafiscales.</summary>
    public static readonly LedgerParty Dian = new("800197268", "DIRECCIÓN DE IMPUESTOS Y ADUANAS NACIONALES - DIAN");
    public static readonly LedgerParty Icbf = new("899999239", "INSTITUTO COLOMBIANO DE BIENESTAR FAMILIAR - ICBF");
    public static readonly LedgerParty Sena = new("899999034", "SERVICIO NACIONAL DE APRENDIZAJE - SENA");

    public static AccountingAccountsDto Accounts(string json) =>
        TryRead(json) ?? throw AppException.Conflict(
            "accounting.config_invalid", "La configuración de cuentas contables está dañada y no se puede causar con ella. Ábrala en Exportación contable › Cuentas de causación, revísela y guárdela de nuevo.");

    /// <summary>Para editarla: si está dañada no se pierde: abre la que sugiere el plan,
    /// que la persona corrige. Causar sigue rehusándose hasta que se guarde.</summary>
    public static AccountingAccountsDto AccountsForEditing(string json) =>
        TryRead(json) ?? new();

    private static AccountingAccountsDto? TryRead(string json)
    {
        // Empty or whitespace JSON yields the default accounts rather than a failure. Only JSON
        // that cannot be parsed, or the literal null, makes Accounts throw.
        if (string.IsNullOrWhiteSpace(json)) return new AccountingAccountsDto();
        try { return JsonSerializer.Deserialize<AccountingAccountsDto>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>La venta de un tiquete, o su devolución: lo cobrado por medio de pago,
    /// el ingreso, los impuestos, la propina y el costo de la mercancía.</summary>
    public static List<LedgerLine> Sale(Sale sale, AccountingAccountsDto a, IReadOnlySet<Guid>? layaways = null)
    {
        var returning = sale.Kind == SaleKind.Return;
        // For a return the builder flips every side, so each line below is written as for a sale
        // and posted the other way round.
        var l = new Builder(sale.CustomerDocument, sale.CustomerName, returning);

        // Lo que entra en caja: a una cuenta por medio de pago.
        foreach (var g in sale.Payments.Where(p => p.Currency is null)
            .GroupBy(p => (p.Method, Apartado: p.LinkedId is { } i && layaways?.Contains(i) == true)))
            l.Add(g.Key.Apartado ? a.LayawayAdvances : PaymentAccount(g.Key.Method, a),
                g.Key.Apartado ? "Abonos del apartado" : $"Pago {Label(g.Key.Method, g.First().MethodName)}", g.Sum(p => p.Amount), debit: true);

        // El pago en otra moneda entra por su valor en pesos; lo que el cliente entregó de más
        // en efectivo se le devuelve en moneda legal.
        foreach (var p in sale.Payments.Where(p => p.Currency is not null))
        {
            // Only a cash payment whose change is returned in legal currency carries change.
            // ForeignCash takes what was handed over, and Cash gives the change back. Amount
            // 90,000 with Change 10,000 debits 100,000 and credits 10,000. In every other case
            // change is 0, and the Cash line below is dropped.
            var change = p.Method == PaymentMethod.Cash && p.ChangeCurrency is null ? p.Change : 0;
            l.Add(p.Method == PaymentMethod.Cash ? a.ForeignCash : a.ForeignBanks,
                $"Pago {Label(p.Method, p.MethodName)} {p.ForeignTendered:0.##} {p.Currency} a {p.Rate:0.####}", p.Amount + change, debit: true);
            l.Add(a.Cash, $"Cambio en moneda legal del pago en {p.Currency}", change, debit: false);
        }

        l.Add(a.IgtfPayable, "IGTF por pagar", sale.IgtfAmount, debit: false);
        l.Add(returning ? a.Returns : a.Sales, returning ? "Devolución en ventas" : "Ingreso por ventas", sale.Lines.Sum(x => x.Base), debit: false);
        l.Add(a.Vat, "IVA generado", sale.Lines.Where(x => x.TaxKind == TaxKind.Vat).Sum(x => x.Tax), debit: false);
        l.Add(a.Inc, "Impuesto nacional al consumo", sale.Lines.Where(x => x.TaxKind == TaxKind.Inc).Sum(x => x.Tax), debit: false);
        l.Add(a.OtherTaxes, "Otros impuestos", sale.Lines.Where(x => x.TaxKind != TaxKind.Vat && x.TaxKind != TaxKind.Inc).Sum(x => x.Tax), debit: false);
        // In a return the liquor tax goes back through Returns and not through its income account.
        l.Add(returning ? a.Returns : a.LiquorTaxIncome, returning ? "Devolución del ICL" : "Ingreso por ICL de licores", sale.Lines.Sum(x => x.LiquorTax), debit: false);
        l.Add(a.Tips, "Propina para el personal", sale.Tip, debit: false);

        // Cortesía: el IVA es retiro de inventario (DIAN, consulta 2017-E2-008932 de
        // 18/01/2017), no descuento del ingreso en ventas.
        var courtesyVat = CourtesyVat(sale);
        // These two lines post the same amount, so the courtesy VAT adds nothing to the difference
        // that Balanced settles.
        l.Add(a.CourtesyVat, "IVA de cortesías (retiro de inventario)", courtesyVat, debit: true);
        l.Add(a.Vat, "IVA de cortesías (retiro de inventario)", courtesyVat, debit: false);

        // La autorretención (Res. 0013/2016: 0,1%, art. 1.2.4.13 DUR 1625/2016):
        // retención a título de renta que el obligado autoliquida sobre sus propias ventas;
        // como es crédito fiscal del periodo va al activo; en la devolución, al pasivo.
        var autoretention = AutoRetention(sale, a);
        l.Add(a.AutoRetentionAsset, "Autorretención de renta", autoretention, debit: true, party: Dian);
        l.Add(a.AutoRetentionPayable, "Autorretención de renta", autoretention, debit: false, party: Dian);

        // Each line's cost is rounded to cents before summing. Cent differences against the other
        // lines are left for Balanced.
        var cost = sale.Lines.Sum(x => Math.Round(x.UnitCost * x.Quantity, 2));
        l.Add(a.CostOfSales, returning ? "Costo de la mercancía devuelta" : "Costo de la mercancía vendida", cost, debit: true);
        l.Add(a.Inventory, returning ? "Mercancía que vuelve al inventario" : "Salida de mercancía", cost, debit: false);
        return l.Balanced(a);
    }

    /// <summary>El IVA de lo regalado en cortesía: retiro de inventario (consulta DIAN
    /// 2017-E2-008932 de 18/01/2017), no descuento del ingreso en ventas.</summary>
    public static decimal CourtesyVat(Sale sale) => sale.Lines
        .Where(x => x.IsCourtesy && x.TaxKind == TaxKind.Vat && x.TaxPercent > 0)
        .Sum(x => Math.Round(x.Gross / (1 + x.TaxPercent / 100) * x.TaxPercent / 100, 2, MidpointRounding.AwayFromZero));

    /// <summary>La autorretención: la base de las ventas gravadas por el porcentaje del
    /// obligado (Res. 0013/2016 de la DIAN: 0,1%; art. 1.2.4.13 DUR 1625/2016).
    /// Es crédito fiscal del periodo en la venta (activo); en la devolución es retención
    /// por declarar (pasivo). Cero cuando el comercio no es gran contribuyente.</summary>
    public static decimal AutoRetention(Sale sale, AccountingAccountsDto a) =>
        a.AutoRetentionPercent <= 0 ? 0
        : Math.Round(sale.Lines.Sum(x => x.Base) * a.AutoRetentionPercent / 100, 0, MidpointRounding.AwayFromZero);

    /// <summary>Compra a crédito o de contado.
    /// Una factura de varias líneas es un solo comprobante.</summary>
    public static List<LedgerLine> Purchase(PurchaseFigures f, AccountingAccountsDto a, bool reverse = false, string? prefix = null)
    {
        // An explicit prefix wins. Without one, an empty invoice reference falls back to "Compra".
        var number = prefix ?? (f.InvoiceReference is { Length: > 0 } r ? $"Factura {r}" : "Compra");
        var l = new Builder(f.SupplierTaxId, f.SupplierName, reverse);

        // El costo de la mercancía va entero a inventario, sin separar servicios ni fletes;
        // lo que el comercio marque como recargo que no va al costo va a su propio gasto.
        l.Add(a.Inventory, $"{number} · mercancía", f.Payable + f.Retentions - f.Vat - f.ChargesNotInCost, debit: true);
        l.Add(a.FreightExpense, $"{number} · recargos que no van al costo", f.ChargesNotInCost, debit: true);
        l.Add(a.VatDeductible, $"{number} · IVA descontable", f.Vat, debit: true);
        l.Add(a.Retentions, $"{number} · retención en la fuente", f.SourceRetention, debit: false);
        l.Add(a.RetentionVat, $"{number} · reteIVA", f.VatRetention, debit: false);
        l.Add(a.RetentionIca, $"{number} · reteICA", f.IcaRetention, debit: false);

        foreach (var p in f.Paid)
        {
            // Any method other than cash or card is paid through Banks.
            var (account, detail) = p.Method switch
            {
                PaymentMethod.Cash => (a.Cash, "pago de contado en efectivo"),
                PaymentMethod.Card => (a.Banks, "pago de contado con tarjeta"),
                _ => (a.Banks, "pago de contado por transferencia"),
            };
            l.Add(account, $"{number} · {detail}", p.Amount, debit: false);
        }

        l.Add(a.Suppliers, $"{number} · por pagar", f.OnAccount, debit: false);
        return l.Balanced(a);
    }

    /// <summary>No hay factura que se pueda editar: la operación, completa y con todas sus
    /// líneas, se pasa al revés y entra otra vez corregida.</summary>
    public static List<LedgerLine> PurchaseCorrection(PurchaseFigures before, PurchaseFigures after, AccountingAccountsDto a)
    {
        // The old figures are posted with every side flipped, then the new ones as a normal
        // purchase. Each half is balanced on its own.
        var undo = Purchase(before, a, reverse: true, prefix: "Reversa de la compra antes de corregir");
        var redo = Purchase(after, a, prefix: "Compra corregida");
        return [.. undo, .. redo];
    }

    /// <summary>La devolución o la nota crédito del proveedor, como está dicho:
    /// lo que recibe la tienda de vuelta entra al inventario por lo que costó, el IVA
    /// descontable baja lo mismo, y la diferencia es lo que cruza con lo que se le
    /// debía o, si se devolvió la plata, con la caja o el banco.
    /// Cuando <paramref name="retentions"/> es null la nota manda su solo valor:
    /// notas guardadas antes de este cambio no conocían sus retenciones.</summary>
    public static List<LedgerLine> PurchaseReturn(PurchaseReturn r, AccountingAccountsDto a,
        (decimal source, decimal vat, decimal ica)? retentions = null)
    {
        var tag = r.Kind switch { PurchaseReturnKind.Annulment => $"Anulación de {r.PurchaseNumber}", PurchaseReturnKind.CreditNote => $"Nota crédito {r.SupplierCreditNote}", _ => $"Devolución de {r.PurchaseNumber}" };
        // With VatAsCost nothing is taken out of VatDeductible. The tax then stays inside the
        // amount credited to Inventory or SupplierDiscounts.
        var vat = r.VatAsCost ? 0 : r.TaxTotal;
        var l = new Builder(r.SupplierTaxId, r.SupplierName, false);

        var (dest, detail) = r.Settlement switch
        {
            PurchaseReturnSettlement.Cash => (a.Cash, "devuelto en efectivo"),
            PurchaseReturnSettlement.Transfer => (a.Banks, "devuelto por transferencia"),
            _ => (a.Suppliers, "abono a la cuenta del proveedor"),
        };
        l.Add(dest, $"{tag} · {detail}", r.Total, debit: true);
        // A credit note whose concept reduces cost credits Inventory. Any other credit note is a
        // conditional discount.
        if (r.Kind == PurchaseReturnKind.CreditNote && r.Concept is { } reduce && CreditNoteConcepts.ReducesCost(reduce))
            l.Add(a.Inventory, $"{tag} · rebaja del costo", r.Total - vat, debit: false);
        else if (r.Kind == PurchaseReturnKind.CreditNote)
            l.Add(a.SupplierDiscounts, $"{tag} · descuento condicionado", r.Total - vat, debit: false);
        else
        {
            // La devolución y la anulación sacan del inventario lo que costó la mercancía,
            // retenciones incluidas; las retenciones que se habían practicado se reversan.
            var (source, reteVat, reteIca) = retentions ?? (r.RetentionTotal, 0, 0);
            // This always uses r.RetentionTotal, while the debits below use the tuple when one is
            // given. The voucher squares without a Rounding line only when source, reteVat and
            // reteIca add up to RetentionTotal. For example, Total 1,140,000, RetentionTotal
            // 25,000 and vat 190,000 credit 975,000 here, and both sides reach 1,165,000.
            l.Add(a.Inventory, $"{tag} · mercancía", r.Total + r.RetentionTotal - vat, debit: false);
            l.Add(a.Retentions, $"{tag} · retención en la fuente", source, debit: true);
            l.Add(a.RetentionVat, $"{tag} · reteIVA", reteVat, debit: true);
            l.Add(a.RetentionIca, $"{tag} · reteICA", reteIca, debit: true);
        }
        l.Add(a.VatDeductible, $"{tag} · IVA descontable", vat, debit: false);
        return l.Balanced(a);
    }

    /// <summary>Faltante o sobrante de caja, por medio y moneda: lo que falte baja la cuenta
    /// del medio contra el faltante, lo que sobre la sube contra el sobrante. Se causa
    /// junto con el arqueo.</summary>
    public static List<LedgerLine> CashClose(CashSession s, string register, AccountingAccountsDto a, string? cashierId = null)
    {
        var l = new Builder(cashierId, s.ClosedByName, false);
        foreach (var g in s.Counts
            .Where(c => c.LegalDifference != 0)
            .GroupBy(c => (c.Method, c.Currency))
            .OrderBy(g => g.Key.Method).ThenBy(g => g.Key.Currency))
        {
            var amount = g.Sum(c => c.LegalDifference);
            // An empty Currency means legal currency, and cash in legal currency gets no suffix in
            // the detail.
            var foreign = g.Key.Item2.Length > 0;
            // La divisa va a la caja en moneda extranjera; lo demás, a la cuenta de su medio.
            var box = foreign ? a.ForeignCash : PaymentAccount(g.Key.Method, a);
            var label = foreign ? $" en {g.Key.Item2}" : g.Key.Method == PaymentMethod.Cash ? "" : $" en {Label(g.Key.Method, null).ToLowerInvariant()}";
            if (amount < 0)
            {
                l.Add(a.CashShortage, $"Faltante{label} de caja {register}", -amount, debit: true);
                l.Add(box, $"Faltante{label} de caja {register}", -amount, debit: false);
            }
            else
            {
                l.Add(box, $"Sobrante{label} de caja {register}", amount, debit: true);
                l.Add(a.CashSurplus, $"Sobrante{label} de caja {register}", amount, debit: false);
            }
        }
        // Each difference is posted as an equal debit-credit pair, so no rounding line is needed.
        // Counts with no difference are skipped, and the ordering keeps line order stable.
        return l.Lines;
    }

    /// <summary>Lo que entra de un cliente: al crédito, al apartado, a una tarjeta regalo
    /// o a los anticipos. Los anticipos son un pasivo que se cruza después en una factura.</summary>
    public static List<LedgerLine> CustomerPayment(PaymentMethod method, decimal amount, string? customerId, string? customerName, string number, AccountingAccountsDto a, ReceiptPurpose purpose = ReceiptPurpose.CreditPayment, string? target = null)
    {
        var l = new Builder(customerId, customerName);
        var (dest, detail) = purpose switch
        {
            ReceiptPurpose.LayawayPayment => (a.LayawayAdvances, $"Abono {number} al apartado {target}"),
            ReceiptPurpose.GiftCardSale => (a.GiftCards, $"Tarjeta regalo {target} ({number})"),
            ReceiptPurpose.CustomerAdvance => (a.CustomerAdvances, $"Anticipo {target} ({number})"),
            _ => (a.CustomerCredit, $"Abono {number}"),
        };
        l.Add(PaymentAccount(method, a), detail, amount, debit: true);
        l.Add(dest, detail, amount, debit: false);
        return l.Lines;
    }

    /// <summary>Abonos anulados y devueltos: el mismo pasivo vuelve a su origen.</summary>
    public static List<LedgerLine> LayawayCancel(decimal paid, bool toGiftCard, string? customerId, string? customerName, string number, AccountingAccountsDto a)
    {
        var l = new Builder(customerId, customerName);
        var detail = toGiftCard ? $"Abonos del apartado {number} a tarjeta regalo" : $"Devolución de abonos del apartado {number}";
        l.Add(a.LayawayAdvances, detail, paid, debit: true);
        // The refund always goes out through Cash, whatever method the deposits came in by.
        l.Add(toGiftCard ? a.GiftCards : a.Cash, detail, paid, debit: false);
        return l.Lines;
    }

    /// <summary>Compensación de postventa: el valor del bono es gasto por compensaciones
    /// y un pasivo por redimir.</summary>
    public static List<LedgerLine> VoucherIssued(decimal amount, string? customerId, string? customerName, string code, AccountingAccountsDto a)
    {
        var l = new Builder(customerId, customerName);
        l.Add(a.Promotions, $"Bono {code}", amount, debit: true);
        l.Add(a.GiftCards, $"Bono {code}", amount, debit: false);
        return l.Lines;
    }

    /// <summary>Bonos y tarjetas dados de baja: lo que estaba por redimir sale del pasivo.</summary>
    public static List<LedgerLine> GiftCardWriteOff(bool voucher, decimal amount, string? customerId, string? customerName, string code, AccountingAccountsDto a)
    {
        var l = new Builder(customerId, customerName);
        var detail = voucher ? $"Baja del bono {code}" : $"Aprovechamiento del saldo de la tarjeta {code}";
        l.Add(a.GiftCards, detail, amount, debit: true);
        l.Add(voucher ? a.Promotions : a.Forfeitures, detail, amount, debit: false);
        return l.Lines;
    }

    /// <summary>Pago a un proveedor: baja lo que se le debe, desde la caja o el banco.</summary>
    public static List<LedgerLine> SupplierPayment(PaymentMethod method, decimal amount, string? supplierId, string? supplierName, string number, AccountingAccountsDto a)
    {
        var l = new Builder(supplierId, supplierName);
        l.Add(a.Suppliers, $"Pago {number}", amount, debit: true);
        l.Add(method == PaymentMethod.Cash ? a.Cash : a.Banks, $"Pago {number}", amount, debit: false);
        return l.Lines;
    }

    /// <summary>Un anticipo entregado: el dinero sale de la caja o del banco y la empresa
    /// queda como acreedora del proveedor o del trabajador.</summary>
    public static List<LedgerLine> AdvanceGiven(bool supplier, PaymentMethod method, decimal amount, string? partyId, string? partyName, string number, AccountingAccountsDto a)
    {
        var l = new Builder(partyId, partyName);
        l.Add(supplier ? a.SupplierAdvances : a.PayrollAdvances, $"Anticipo {number}", amount, debit: true);
        l.Add(method == PaymentMethod.Cash ? a.Cash : a.Banks, $"Anticipo {number}", amount, debit: false);
        return l.Lines;
    }

    /// <summary>El cruce de un anticipo con la deuda: el del proveedor baja lo que se le
    /// debe, el del cliente baja lo que él debe.</summary>
    public static List<LedgerLine> AdvanceApplied(bool supplier, decimal amount, string? partyId, string? partyName, string number, AccountingAccountsDto a)
    {
        var l = new Builder(partyId, partyName);
        var detail = $"Cruce del anticipo {number}";
        l.Add(supplier ? a.Suppliers : a.CustomerAdvances, detail, amount, debit: true);
        l.Add(supplier ? a.SupplierAdvances : a.CustomerCredit, detail, amount, debit: false);
        return l.Lines;
    }

    /// <summary>Una deuda que no nace de una venta ni de una compra, como un saldo que se
    /// traslada al crear la cuenta. Va contra su propia cuenta de contrapartida.</summary>
    public static List<LedgerLine> ManualDebt(bool receivable, decimal amount, string? partyId, string? partyName, string number, AccountingAccountsDto a)
    {
        var l = new Builder(partyId, partyName);
        var detail = $"Deuda manual {number}";
        if (receivable) { l.Add(a.CustomerCredit, detail, amount, debit: true); l.Add(a.ManualDebtOffset, detail, amount, debit: false); }
        else { l.Add(a.ManualDebtOffset, detail, amount, debit: true); l.Add(a.Suppliers, detail, amount, debit: false); }
        return l.Lines;
    }

    /// <summary>Entrada o salida de efectivo que no es de una venta: va contra la cuenta
    /// que se indique o, si no, contra la de entradas o la de gastos de caja.</summary>
    public static List<LedgerLine> CashMovement(bool isIn, decimal amount, string reason, string? userName, AccountingAccountsDto a, string? account = null, string? partyId = null, string? partyName = null)
    {
        var l = new Builder(partyId, partyName ?? userName);
        if (isIn) { l.Add(a.Cash, $"Entrada de efectivo: {reason}", amount, debit: true); l.Add(account ?? a.CashDeposit, $"Entrada de efectivo: {reason}", amount, debit: false); }
        else { l.Add(account ?? a.CashExpense, $"Salida de efectivo: {reason}", amount, debit: true); l.Add(a.Cash, $"Salida de efectivo: {reason}", amount, debit: false); }
        return l.Lines;
    }

    /// <summary>Los puntos de fidelización ganados o quitados: gasto contra el pasivo
    /// de puntos por redimir; los quitados, al revés.</summary>
    public static List<LedgerLine> LoyaltyPoints(bool earned, decimal value, int points, string? customerId, string? customerName, string document, AccountingAccountsDto a)
    {
        // Points taken away reverse both lines, so the liability is debited and the expense
        // credited.
        var l = new Builder(customerId, customerName, reverse: !earned);
        var detail = earned ? $"{points} puntos ganados en {document}" : $"{points} puntos quitados por {document}";
        l.Add(a.LoyaltyExpense, detail, value, debit: true);
        l.Add(a.LoyaltyPoints, detail, value, debit: false);
        return l.Lines;
    }

    /// <summary>Cobro o pago por tesorería. El documento trae las líneas por cuenta del
    /// puc; las retenciones del cobro salen por CustomerCredit y las tarjetas
    /// liquidadas, por CardClearing.</summary>
    public static List<LedgerLine> Treasury(TreasuryDocument d, AccountingAccountsDto a)
    {
        var l = new Builder(d.PartyDocument, d.PartyName);
        // Every document line is debited and the total is credited in one line. Nothing is
        // balanced here, so the voucher squares only when Total equals the sum of Lines.
        foreach (var line in d.Lines) l.Add(line.Account, $"{d.Number} · {line.Detail}", line.Amount, debit: true);
        var (account, concept) = d.Kind switch
        {
            TreasuryKind.RetentionSuffered => (a.CustomerCredit, "retenciones que descuenta el cliente"),
            TreasuryKind.CardSettlement => (a.CardClearing, "tarjetas liquidadas por el datáfono"),
            _ when d.Method == PaymentMethod.Cash => (a.Cash, "pago en efectivo"),
            _ => (a.Banks, "pago desde el banco"),
        };
        l.Add(account, $"{d.Number} · {concept}", d.Total, debit: false);
        return l.Lines;
    }

    // ── Inventario ──────────────────────────────────────────────────────────

    /// <summary>Un movimiento de inventario que cambia el valor (reingreso, baja, remarque,
    /// vencido): mercancía entra, la contrapartida sale. La entrada y la salida tienen cada
    /// una su contrapartida.</summary>
    public static List<LedgerLine> InventoryMovement(decimal valueIn, decimal valueOut, string inContra, string outContra, string inDetail, string outDetail, AccountingAccountsDto a)
    {
        // The entry and the exit are independent pairs. A zero on either side drops its pair, so a
        // plain entry or exit yields two lines.
        var l = new Builder(null, null);
        l.Add(a.Inventory, inDetail, valueIn, debit: true);
        l.Add(inContra, inDetail, valueIn, debit: false);
        l.Add(outContra, outDetail, valueOut, debit: true);
        l.Add(a.Inventory, outDetail, valueOut, debit: false);
        return l.Lines;
    }

    /// <summary>La producción: entra la mercancía producida y salen los insumos; la
    /// diferencia va al ajuste.</summary>
    public static List<LedgerLine> Production(decimal produced, decimal consumed, string product, AccountingAccountsDto a)
    {
        var l = new Builder(null, null);
        l.Add(a.Inventory, $"Producción de {product}", produced, debit: true);
        l.Add(a.Inventory, $"Insumos de {product}", consumed, debit: false);
        // Balanced turns the gap between produced and consumed into the Rounding line. Produced
        // 1,000 and consumed 950 give a 50 credit there.
        return l.Balanced(a);
    }

    /// <summary>Las contrapartidas de un movimiento de inventario según su concepto: el
    /// préstamo sale y vuelve por la misma cuenta; el consumo interno y la promoción
    /// tienen la suya.</summary>
    public static (string Contra, string Against) VoucherContra(Domain.Inventory.VoucherConcept concept, AccountingAccountsDto a) => concept switch
    {
        Domain.Inventory.VoucherConcept.OpeningBalance => (a.ManualDebtOffset, a.InventoryLoss),
        Domain.Inventory.VoucherConcept.Loan or Domain.Inventory.VoucherConcept.LoanReturned => (a.LentGoods, a.LentGoods),
        Domain.Inventory.VoucherConcept.InternalConsumption => (a.InventorySurplus, a.InternalUse),
        Domain.Inventory.VoucherConcept.Sample => (a.InventorySurplus, a.Promotions),
        _ => (a.InventorySurplus, a.InventoryLoss),
    };

    // ── Nómina ──────────────────────────────────────────────────────────────

    /// <summary>La nómina completa: cada concepto devengado al gasto, cada deducción al
    /// pasivo y la salud, la pensión, la caja y las parafiscales del empleador al gasto;
    /// el neto queda por pagar. Los terceros de cada empleado (EPS, fondo de pensiones,
    /// ARL, caja) los da <paramref name="parties"/>.</summary>
    public static List<LedgerLine> PayrollRun(PayrollRun run, AccountingAccountsDto a, Func<PayrollRunLine, PayrollParties?>? parties = null)
    {
        var lines = new List<LedgerLine>();
        foreach (var line in run.Lines)
        {
            var l = new Builder(line.DocumentNumber, line.EmployeeName);
            var who = parties?.Invoke(line);
            // Cada concepto va a su cuenta del puc según su tipo; los del mismo tipo van
            // en una sola línea.
            foreach (var g in line.Concepts.GroupBy(c => PayrollAccount(c.Concept, a)))
            {
                var deduction = PayrollConcepts.IsDeduction(g.First().Concept);
                // Accrued concepts are debited under the employee. Deductions are credited to the
                // entity from ConceptParty, or to the employee when that returns null.
                l.Add(g.Key.Account, g.Key.Detail, g.Sum(c => c.Amount), debit: !deduction, party: deduction ? ConceptParty(g.Key.Account, who, a) : null);
            }
            l.Add(a.PayrollSalariesPayable, "Neto por pagar", line.Net, debit: false);
            Employer(a.PayrollEmployerHealth, a.PayrollHealthPayable, "Salud a cargo del empleador", line.EmployerHealth, who?.Health);
            Employer(a.PayrollEmployerPension, a.PayrollPensionPayable, "Pensión a cargo del empleador", line.EmployerPension, who?.Pension);
            Employer(a.PayrollArl, a.PayrollArlPayable, "Riesgos laborales", line.Arl, who?.Arl);
            Employer(a.PayrollFamilyFund, a.PayrollParafiscalPayable, "Caja de compensación", line.FamilyFund, who?.FamilyFund);
            Employer(a.PayrollIcbf, a.PayrollParafiscalPayable, "ICBF", line.Icbf, Icbf);
            Employer(a.PayrollSena, a.PayrollParafiscalPayable, "SENA", line.Sena, Sena);
            Employer(a.PayrollPremiumExpense, a.PayrollPremiumPayable, "Provisión de prima", line.ProvisionPremium);
            Employer(a.PayrollSeveranceExpense, a.PayrollSeverancePayable, "Provisión de cesantías", line.ProvisionSeverance);
            Employer(a.PayrollInterestExpense, a.PayrollInterestPayable, "Provisión de intereses sobre cesantías", line.ProvisionInterest);
            Employer(a.PayrollVacationExpense, a.PayrollVacationPayable, "Provisión de vacaciones", line.ProvisionVacation);
            // Each employee gets a separate voucher, each with its own Rounding line. Net plus
            // deductions is expected to equal the accrued concepts.
            lines.AddRange(l.Balanced(a));

            // The expense line keeps the employee as third party. The payable line takes the
            // entity when one is given. Provisions pass none, so both of their lines carry the
            // employee.
            void Employer(string expense, string payable, string detail, decimal amount, LedgerParty? entity = null) { l.Add(expense, detail, amount, debit: true); l.Add(payable, detail, amount, debit: false, party: entity); }
        }
        return lines;
    }

    /// <summary>La cuenta del puc que recibe un concepto según su tipo, y el detalle de
    /// la línea.</summary>
    private static (string Account, string Detail) PayrollAccount(PayrollConcept c, AccountingAccountsDto a) => c switch
    {
        PayrollConcept.Basic or PayrollConcept.PaidLeave => (a.PayrollSalaries, "Salario"),
        PayrollConcept.Transport => (a.PayrollTransport, "Auxilio de transporte"),
        PayrollConcept.ExtraDay or PayrollConcept.ExtraNight or PayrollConcept.NightSurcharge or PayrollConcept.SundaySurcharge
            or PayrollConcept.SundayExtraDay or PayrollConcept.SundayExtraNight or PayrollConcept.SundayNightSurcharge => (a.PayrollOvertime, "Horas extras y recargos"),
        >= PayrollConcept.SickLeave and <= PayrollConcept.Paternity => (a.PayrollSickLeave, "Incapacidades y licencias"),
        PayrollConcept.Commission => (a.PayrollCommissions, "Comisiones"),
        PayrollConcept.SalaryBonus or PayrollConcept.NonSalaryBonus => (a.PayrollBonuses, "Bonificaciones"),
        PayrollConcept.Vacation or PayrollConcept.VacationCompensated => (a.PayrollVacationPayable, "Vacaciones"),
        PayrollConcept.Premium => (a.PayrollPremiumPayable, "Prima de servicios"),
        PayrollConcept.Severance => (a.PayrollSeverancePayable, "Cesantías"),
        PayrollConcept.SeveranceInterest => (a.PayrollInterestPayable, "Intereses sobre cesantías"),
        PayrollConcept.Indemnity => (a.PayrollIndemnity, "Indemnización"),
        PayrollConcept.Health => (a.PayrollHealthPayable, "Salud del empleado"),
        PayrollConcept.Pension or PayrollConcept.Solidarity => (a.PayrollPensionPayable, "Pensión del empleado"),
        PayrollConcept.Withholding => (a.PayrollWithholding, "Retención en la fuente"),
        PayrollConcept.Advance => (a.PayrollAdvances, "Descuento de anticipo"),
        PayrollConcept.Loan => (a.PayrollLoans, "Cuota de préstamo"),
        _ when PayrollConcepts.IsDeduction(c) => (a.PayrollOtherDeductions, "Otros descuentos"),
        _ => (a.PayrollSalaries, "Otros devengados"),
    };

    /// <summary>Lo que se le paga a un trabajador cierra lo causado por su nómina.</summary>
    public static List<LedgerLine> PayrollPayment(bool cash, decimal amount, string? employeeId, string? employeeName, string number, AccountingAccountsDto a)
    {
        var l = new Builder(employeeId, employeeName);
        l.Add(a.PayrollSalariesPayable, $"Pago de nómina {number}", amount, debit: true);
        l.Add(cash ? a.Cash : a.Banks, $"Pago de nómina {number}", amount, debit: false);
        return l.Lines;
    }

    /// <summary>El asiento de anulación, al revés: el débito sale como crédito y el
    /// detalle lleva el prefijo.</summary>
    public static List<LedgerLine> Reverse(IEnumerable<LedgerLine> original, string prefix) =>
        original.Select(l => l with { Debit = l.Credit, Credit = l.Debit, Detail = $"{prefix}: {l.Detail}" }).ToList();

    /// <summary>La cuenta de caja o banco según el medio.</summary>
    public static string PaymentAccount(PaymentMethod method, AccountingAccountsDto a) => method switch
    {
        PaymentMethod.Cash => a.Cash,
        PaymentMethod.Card => a.CardClearing,
        PaymentMethod.Transfer => a.Banks,
        PaymentMethod.Credit => a.CustomerCredit,
        PaymentMethod.GiftCard or PaymentMethod.Voucher => a.GiftCards,
        PaymentMethod.StoreCredit => a.StoreCredit,
        PaymentMethod.Advance => a.CustomerAdvances,
        PaymentMethod.LoyaltyPoints => a.LoyaltyPoints,
        _ => a.OtherPayments,
    };

    /// <summary>El nombre del medio: el que trae el pago o, si no trae, el de su tipo.</summary>
    private static string Label(PaymentMethod method, string? name) => name ?? method switch
    {
        PaymentMethod.Cash => "Efectivo",
        PaymentMethod.Card => "Tarjeta",
        PaymentMethod.Transfer => "Transferencia",
        PaymentMethod.Credit => "Crédito",
        PaymentMethod.LoyaltyPoints => "Puntos",
        _ => "Otro",
    };

    /// <summary>El tercero de una cuenta de la nómina: salud, pensión y retención
    /// llevan a la EPS, al fondo y a la Nación (NIT); el resto, al empleado.</summary>
    private static LedgerParty? ConceptParty(string account, PayrollParties? who, AccountingAccountsDto a)
    {
        // Matching is by account code. If two configured accounts share a code, the first test
        // wins. A null here makes the line carry the employee.
        if (account == a.PayrollHealthPayable) return who?.Health;
        if (account == a.PayrollPensionPayable) return who?.Pension;
        if (account == a.PayrollWithholding) return Dian;
        return null;
    }

    private sealed class Builder(string? thirdPartyId, string? thirdPartyName, bool reverse = false)
    {
        public List<LedgerLine> Lines { get; } = [];

        public void Add(string account, string detail, decimal amount, bool debit, LedgerParty? party = null)
        {
            // Reverse flips the side before the sign check. A negative amount in a reversed
            // voucher therefore returns to the side asked for: reverse with debit and -50 posts a
            // debit of 50.
            if (reverse) debit = !debit;
            // Rounds to cents with the Math.Round default (to even). Anything that ends up at zero
            // is then dropped, including amounts of up to half a cent. Callers can add optional
            // lines (change, tips, retentions) without checking them first.
            amount = Math.Round(amount, 2);
            if (amount == 0) return;
            // A negative amount is posted as positive on the opposite side. Every line therefore
            // has exactly one non-zero column and no negative values.
            if (amount < 0) { amount = -amount; debit = !debit; }
            Lines.Add(new LedgerLine(account, party is null ? thirdPartyId : party.Id, party is null ? thirdPartyName : party.Name, detail, debit ? amount : 0, debit ? 0 : amount));
        }

        /// <summary>Deja el comprobante cuadrado con la diferencia por centavos.</summary>
        public List<LedgerLine> Balanced(AccountingAccountsDto a)
        {
            // Debits above credits add a credit to Rounding, and the reverse adds a debit. For
            // example, debits 100.01 and credits 100.00 give a 0.01 credit. The difference is
            // posted whatever its size, under the voucher's own third party.
            var diff = Lines.Sum(l => l.Debit) - Lines.Sum(l => l.Credit);
            if (diff != 0)
                Lines.Add(new LedgerLine(a.Rounding, thirdPartyId, thirdPartyName, "Ajuste al peso",
                    diff < 0 ? -diff : 0, diff > 0 ? diff : 0));
            return Lines;
        }
    }
}
