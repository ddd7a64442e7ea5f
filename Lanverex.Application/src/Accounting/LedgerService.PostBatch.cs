/*
 * Turns the documents carried in a ledger batch into journal entries, each keyed by a source id
 * and a sequence: 0 is the document's own entry, and higher numbers are later reversals or
 * restatements. PostAsync loads the business settings, the accounts, the accounting lock and the
 * journal entries already written for the batch's ids. It then walks the document kinds in a fixed
 * order, loading related customers, suppliers, sessions and purchases in bulk where it can. Every
 * entry goes through the local Post function, which drops empty line lists and any (source id,
 * sequence) pair already seen. Reversals reuse the original's posted lines when they can be found
 * and rebuild them from the document otherwise.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Payroll;
using Lanverex.Domain.Sales;
using Lanverex.Application.Payroll;

namespace Lanverex.Application.Accounting;

/// <summary>
/// Asienta en el diario contable los documentos de cada lote.
/// <para>
/// Lo anulado emite su reverso y lo rectificado, los dos: el anterior se invierte y se
/// emite el definitivo, de modo que la historia del cambio queda visible.
/// </para>
/// </summary>
public sealed partial class LedgerService : ILedgerPoster
{
    /// <summary>
    /// Only adds entries through data.Add; nothing in this method saves them. Several document
    /// kinds are looked up one at a time inside their loops, so the number of queries grows with
    /// corrections, cancelled layaways, cash voids and document voids.
    /// </summary>
    public async Task PostAsync(LedgerBatch batch, CancellationToken ct)
    {
        // An empty batch returns before any data is read.
        if (batch.IsEmpty) return;

        // The business supplies the accounts mapping, the time zone used by When and the value of
        // one loyalty point.
        var business = await reference.BusinessAsync(ct);
        var accounts = PostingRules.Accounts(business.AccountingAccounts);

        // The first lock row, if any, drives Open; with no row, dates are posted as they come.
        var lck = await data.FirstOrDefaultAsync(data.Query<AccountingLock>(), ct);
        DateOnly? closedThrough = lck?.ClosedThrough;

        // Gathers every id under which this batch may write an entry, so a single query can load
        // what is already in the journal. Voids contribute the voided document's id, because their
        // reversal is posted under that id with sequence 1. Stock movements contribute StockKey
        // rather than their own Id. Distinct keeps the IN list free of repeats.
        var ids = batch.Sales.Select(s => s.Id)
            .Concat(batch.Purchases.Select(p => p.Id)).Concat(batch.Returns.Select(r => r.Id))
            .Concat(batch.Corrections.Select(c => c.Id)).Concat(batch.ClosedSessions.Select(c => c.Id))
            .Concat(batch.Receipts.Select(r => r.Id)).Concat(batch.SupplierPayments.Select(p => p.Id))
            .Concat(batch.ManualDebts.Select(d => d.Id)).Concat(batch.CashMovements.Select(m => m.Id))
            .Concat(batch.CashMovementVoids.Select(v => v.CashMovementId)).Concat(batch.DocumentVoids.Select(v => v.DocumentId))
            .Concat(batch.CancelledLayaways.Select(l => l.Id)).Concat(batch.GiftCards.Select(g => g.Id))
            .Concat(batch.DeactivatedCards.Select(g => g.Id)).Concat(batch.StockMovements.Select(StockKey))
            .Concat(batch.PayrollRuns.Concat(batch.VoidedPayrollRuns).Select(r => r.Id))
            .Concat(batch.PayrollPayments.Concat(batch.VoidedPayrollPayments).Select(p => p.Id))
            .Concat(batch.Advances.Select(a => a.Id)).Concat(batch.AdvanceApplications.Select(a => a.Id))
            .Concat(batch.ReassignedSales.Select(s => s.Id))
            .Concat(batch.LoyaltyMovements.Select(m => m.Id))
            .Concat(batch.TreasuryDocuments.Concat(batch.VoidedTreasuryDocuments).Select(d => d.Id))
            .Distinct().ToList();
        // Only entries whose SourceId is among the gathered ids are loaded. This is the whole
        // basis for duplicate detection and for finding original lines.
        var existing = await data.ListAsync(data.Query<JournalEntry>().Where(e => ids.Contains(e.SourceId)), ct);
        // Post adds to this set as it writes, so a pair written earlier in the same batch is
        // treated exactly like one already in the journal.
        var posted = existing.Select(e => (e.SourceId, e.Sequence)).ToHashSet();
        // Post fills this map with the sequence-0 entries it writes, keyed by source id; it is
        // handed to book, which also has the loaded entries.
        var added = new Dictionary<Guid, JournalEntry>();
        // book backs Lines, PostedBranch and Support, which read posted lines and branches back
        // for reversals.
        var book = new OriginalEntries(added, existing, accounts);

        // Some documents carry an optional session id, so every id is lifted to Guid? and
        // OfType<Guid> then drops the nulls.
        var sessionIds = batch.CashMovements.Select(m => (Guid?)m.CashSessionId)
            .Concat(batch.CashMovementVoids.Select(v => (Guid?)v.CashSessionId))
            .Concat(batch.SupplierPayments.Select(p => p.CashSessionId))
            .Concat(batch.Advances.Select(a => a.CashSessionId))
            .Concat(batch.PayrollPayments.Concat(batch.VoidedPayrollPayments).Select(p => p.CashSessionId))
            .Concat(batch.TreasuryDocuments.Concat(batch.VoidedTreasuryDocuments).Select(d => d.CashSessionId))
            .OfType<Guid>().Distinct().ToList();
        // Maps cash session to branch for Branch. When no document names a session, the query is
        // skipped and the map stays empty, so Branch returns null.
        var sessionBranches = sessionIds.Count == 0 ? new Dictionary<Guid, Guid>()
            : (await data.ListAsync(data.Query<CashSession>().Where(x => sessionIds.Contains(x.Id)), ct))
                .ToDictionary(s => s.Id, s => s.BranchId);

        // Los apartados existentes a los que remiten los cobros de las ventas.
        var linked = batch.Sales.SelectMany(s => s.Payments).Where(p => p.LinkedId != null)
            .Select(p => p.LinkedId!.Value).Distinct().ToList();
        // Holds the linked layaways that exist in the data. A payment pointing to a layaway that
        // is not found is left out of the set.
        var production = linked.Count == 0 ? [] : (await data.ListAsync(
            data.Query<Layaway>().Where(l => linked.Contains(l.Id)).Select(l => l.Id), ct)).ToHashSet();

        // A return-kind sale is posted under SaleReturn and every other kind under Sale, both with
        // sequence 0 and the sale's own date.
        foreach (var sale in batch.Sales)
        {
            // The set of existing layaways is passed to the sale rules, which receive only the ids
            // confirmed to exist.
            Post(sale.Kind == SaleKind.Return ? LedgerSource.SaleReturn : LedgerSource.Sale, sale.Id, 0, When(sale.IssuedUtc), sale.Number,
                sale.Kind == SaleKind.Return ? $"Devolución de venta a {sale.CustomerName}" : $"Venta a {sale.CustomerName}",
                PostingRules.Sale(sale, accounts, production),
                sale.UserId, sale.BranchId);
        }

        // Cuando cambia el tercero de una venta ya asentada, se invierte su asiento y se
        // asienta a cargo del nuevo por exactamente lo mismo.
        foreach (var sale in batch.ReassignedSales)
        {
            // If no entry can be rebuilt for the sale, or every line already names the new
            // customer document, there is nothing to restate and the sale is skipped.
            var old = Lines(sale.Id);
            if (old == null || old.All(l => l.ThirdPartyId == sale.CustomerDocument)) continue;
            // The new sequence is one past the highest sequence loaded for this sale. With entries
            // 0 and 1 in the journal it is 2; with none, DefaultIfEmpty makes it 0 + 1 = 1. Only
            // entries loaded from data are counted, not ones added by this batch.
            var version = existing.Where(e => e.SourceId == sale.Id).Select(e => e.Sequence)
                .DefaultIfEmpty(0).Max() + 1;
            // Dated at the current time rather than at the sale. A single entry holds both halves:
            // the reversal of the old lines and the same lines again with the new customer's
            // document and name.
            Post(LedgerSource.Sale, sale.Id, version, When(clock.UtcNow),
                $"{sale.Number} a {sale.CustomerDocument}", $"Venta {sale.Number} facturada a {sale.CustomerName}: cambio de tercero",
                [.. PostingRules.Reverse(old, "Cambio de tercero"), .. old.Select(l => l with { ThirdPartyId = sale.CustomerDocument, ThirdPartyName = sale.CustomerName })],
                sale.UserId, sale.BranchId);
        }

        // Each purchase is posted once under sequence 0 with the figures it had when first
        // recorded.
        foreach (var purchase in batch.Purchases)
        {
            // These are the purchase's current figures, which the first correction replaces when
            // one is found.
            var figures = PurchaseFigures.Of(purchase);
            // A corrected purchase already differs from what was first recorded. The first
            // correction's Before snapshot restores those first figures, and each correction then
            // posts only its own difference.
            if (purchase.CorrectionCount > 0)
            {
                // Looks up the correction with Sequence 1 specifically; if it is missing, the
                // current figures are posted.
                var firstCorrection = await data.FirstOrDefaultAsync(data.Query<PurchaseCorrection>()
                    .Where(c => c.PurchaseEntryId == purchase.Id && c.Sequence == 1), ct);
                if (firstCorrection != null) figures = PurchaseFigures.FromSnapshot(firstCorrection.Before, purchase);
            }
            // The supplier's invoice date wins when present and passes only through the lock.
            // Otherwise the time of entry is converted to a local date first.
            Post(LedgerSource.Purchase, purchase.Id, 0, purchase.InvoiceDate is { } invoiceDate ? Open(invoiceDate) : When(purchase.OccurredUtc),
                purchase.Number, $"Compra a {purchase.SupplierName}", PostingRules.Purchase(figures, accounts), purchase.UserId, purchase.BranchId);
        }

        // Returns that point to a purchase have that purchase loaded in one query, for the
        // retention split below.
        var returnedIds = batch.Returns.Where(r => r.PurchaseEntryId != null).Select(r => r.PurchaseEntryId!.Value).Distinct().ToList();
        var returnedPurchases = returnedIds.Count == 0 ? new Dictionary<Guid, PurchaseEntry>()
            : (await data.ListAsync(data.Query<PurchaseEntry>().Where(p => returnedIds.Contains(p.Id)), ct))
                .ToDictionary(p => p.Id);
        foreach (var purchaseReturn in batch.Returns)
        {
            // A return with no purchase id, or whose purchase is not found, passes null to
            // ReportService.Reversed.
            var purchase = purchaseReturn.PurchaseEntryId is { } id
                ? returnedPurchases.GetValueOrDefault(id) : null;
            // The return's retention total is split three ways: the VAT part, the Ica part and
            // whatever remains. With RetentionTotal 100, VAT 30 and Ica 10, the first element of
            // the tuple is 100 - 30 - 10 = 60.
            var reversedVat = ReportService.Reversed(purchaseReturn, purchase, RetentionType.Vat);
            var reversedIncome = ReportService.Reversed(purchaseReturn, purchase, RetentionType.Ica);
            // The description follows the return kind; any kind other than credit note or
            // annulment reads as a plain purchase return.
            Post(LedgerSource.PurchaseReturn, purchaseReturn.Id, 0, When(purchaseReturn.OccurredUtc), purchaseReturn.Number,
                purchaseReturn.Kind switch
                {
                    PurchaseReturnKind.CreditNote => $"Nota crédito de {purchaseReturn.SupplierName}",
                    PurchaseReturnKind.Annulment => $"Anulación de la compra {purchaseReturn.PurchaseNumber}",
                    _ => $"Devolución de compra a {purchaseReturn.SupplierName}",
                },
                PostingRules.PurchaseReturn(purchaseReturn, accounts, (purchaseReturn.RetentionTotal - reversedVat - reversedIncome, reversedVat, reversedIncome)),
                purchaseReturn.UserId, purchaseReturn.BranchId);
        }

        // Cada corrección asienta la diferencia entre la compra antes y después del cambio.
        foreach (var c in batch.Corrections)
        {
            // A correction whose purchase cannot be found is skipped and posts nothing.
            var purchase = await data.FirstOrDefaultAsync(data.Query<PurchaseEntry>().Where(p => p.Id == c.PurchaseEntryId), ct);
            if (purchase == null) continue;
            // Both snapshots are read against the same purchase, and the rules post the difference
            // between Before and After. The branch comes from the purchase, not from the
            // correction.
            Post(LedgerSource.PurchaseCorrection, c.Id, 0, When(c.OccurredUtc),
                $"{c.PurchaseNumber} corrección {c.Sequence}", $"Corrección de la compra {c.PurchaseNumber}: {c.Reason}",
                PostingRules.PurchaseCorrection(PurchaseFigures.FromSnapshot(c.Before, purchase), PurchaseFigures.FromSnapshot(c.After, purchase), accounts), c.UserId, purchase.BranchId);
        }

        // Registers are loaded only when there is something cash-related to post, and then all
        // registers are loaded, not just those named in the batch.
        if (batch.ClosedSessions.Count + batch.CashMovements.Count + batch.CashMovementVoids.Count > 0)
        {
            var registers = (await data.ListAsync(data.Query<CashRegister>(), ct))
                .ToDictionary(r => r.Id, r => r.Code);
            // Sessions without a close time are skipped.
            foreach (var session in batch.ClosedSessions.Where(s => s.ClosedUtc != null))
            {
                // A register missing from the map falls back to the code "CAJA" for both the
                // voucher and the description.
                var code = registers.GetValueOrDefault(session.RegisterId, "CAJA");
                // The Z number is used as the voucher when present. The user is whoever closed the
                // session, or whoever opened it when no closer is recorded.
                Post(LedgerSource.CashClose, session.Id, 0, When(session.ClosedUtc!.Value),
                    session.ZNumber ?? code, $"Cierre de caja {code}",
                    PostingRules.CashClose(session, code, accounts), session.ClosedById ?? session.OpenedById, session.BranchId);
            }
            // Automatic movements never get their own entry here, and their voids are skipped
            // further down as well.
            foreach (var movement in batch.CashMovements.Where(m => !m.Automatic))
            {
                // The branch is found through the movement's cash session.
                Post(LedgerSource.CashMovement, movement.Id, 0, When(movement.OccurredUtc),
                    MovementVoucher(movement),
                    $"{(movement.Type == CashMovementType.In ? "Entrada" : "Salida")} de efectivo" +
                        (movement.ConceptName is null ? "" : $": {movement.ConceptName}"),
                    Support(movement), movement.UserId, Branch(movement.CashSessionId));
            }
        }

        // Los terceros de cobros, deudas y tarjetas se leen de una vez.
        var customerIds = batch.Receipts.Where(r => r.CustomerId != null).Select(r => r.CustomerId!.Value)
            .Concat(batch.ManualDebts.Where(d => d.Side == ManualDebtSide.Receivable).Select(d => d.PartyId))
            .Concat(batch.GiftCards.Concat(batch.DeactivatedCards).Where(g => g.CustomerId != null).Select(g => g.CustomerId!.Value))
            .Distinct().ToList();
        // Receivable parties, receipt customers and card holders share one customer query; payable
        // parties and paid suppliers share one supplier query below.
        var customers = customerIds.Count == 0 ? new Dictionary<Guid, Customer>()
            : (await data.ListAsync(data.Query<Customer>().Where(c => customerIds.Contains(c.Id)), ct))
                .ToDictionary(c => c.Id);
        var supplierIds = batch.SupplierPayments.Select(p => p.SupplierId)
            .Concat(batch.ManualDebts.Where(d => d.Side == ManualDebtSide.Payable).Select(d => d.PartyId))
            .Distinct().ToList();
        var suppliers = supplierIds.Count == 0 ? new Dictionary<Guid, Supplier>()
            : (await data.ListAsync(data.Query<Supplier>().Where(s => supplierIds.Contains(s.Id)), ct))
                .ToDictionary(s => s.Id);

        // A receipt whose customer is missing or not found posts with null document and name, and
        // the text falls back to "cliente".
        foreach (var receipt in batch.Receipts)
        {
            var customer = receipt.CustomerId is { } customerId ? customers.GetValueOrDefault(customerId) : null;
            var name = customer?.Name ?? "cliente";
            // The description depends on what the receipt paid for; the target number names the
            // layaway, card or advance.
            Post(LedgerSource.CashReceipt, receipt.Id, 0, When(receipt.IssuedUtc), receipt.Number,
                receipt.Purpose switch
                {
                    ReceiptPurpose.LayawayPayment => $"Abono de {name} al apartado {receipt.TargetNumber}",
                    ReceiptPurpose.GiftCardSale => $"Tarjeta regalo {receipt.TargetNumber}",
                    ReceiptPurpose.CustomerAdvance => $"Anticipo {receipt.TargetNumber} de {name}",
                    _ => $"Abono de {name}",
                }, PostingRules.CustomerPayment(receipt.Method, receipt.Amount, customer?.DocumentNumber, customer?.Name, receipt.Number, accounts, receipt.Purpose, receipt.TargetNumber),
                receipt.UserId, receipt.BranchId);
        }

        // La anulación del apartado va a cargo de la sucursal de su bodega.
        var layawayWarehouses = batch.CancelledLayaways.Select(l => l.WarehouseId).Distinct().ToList();
        // The branch of a cancelled layaway is the branch of its warehouse; a warehouse that is
        // not found leaves the entry without a branch.
        var layawayBranches = layawayWarehouses.Count == 0 ? new Dictionary<Guid, Guid>()
            : (await data.ListAsync(data.Query<Warehouse>().Where(w => layawayWarehouses.Contains(w.Id)), ct))
                .ToDictionary(w => w.Id, w => w.BranchId);
        // Only layaways with a close time are posted.
        foreach (var layaway in batch.CancelledLayaways.Where(l => l.ClosedUtc != null))
        {
            // A layaway counts as spent when a gift card movement carries its number as document,
            // either in this batch or already in the data. The batch is checked first, so the
            // query runs only when the batch has no match.
            var spent = batch.GiftCardMovements.Any(m => m.Document == layaway.Number)
                || await data.AnyAsync(data.Query<GiftCardMovement>()
                    .Where(m => m.Document == layaway.Number), ct);
            Post(LedgerSource.Layaway, layaway.Id, 0, When(layaway.ClosedUtc!.Value),
                $"{layaway.Number} anulado",
                $"Anulación del apartado {layaway.Number} de {layaway.CustomerName}",
                PostingRules.LayawayCancel(layaway.Paid, spent, layaway.CustomerDocument, layaway.CustomerName, layaway.Number, accounts),
                layaway.UserId, layawayBranches.TryGetValue(layaway.WarehouseId, out var layawayBranch) ? (Guid?)layawayBranch : null);
        }

        // Cards whose Code is empty are not posted. Neither the save nor the sweep passes the cards it
        // issues: each is paid by its receipt or comes from a layaway, posted by LayawayCancel.
        foreach (var card in batch.GiftCards.Where(g => g.Code != ""))
        {
            // Issued vouchers post under sequence 0 with no branch. The user is taken from the
            // first movement of that card in the batch, or Guid.Empty when there is none.
            Post(LedgerSource.GiftCard, card.Id, 0, When(card.IssuedUtc), $"BONO {card.Code}",
                $"Bono {card.Code}", PostingRules.VoucherIssued(card.InitialAmount,
                    card.CustomerId is { } customerId ? customers.GetValueOrDefault(customerId)?.DocumentNumber : null,
                    card.CustomerId is { } customerId2 ? customers.GetValueOrDefault(customerId2)?.Name : null, card.Code, accounts),
                batch.GiftCardMovements.FirstOrDefault(m => m.GiftCardId == card.Id)?.UserId ?? Guid.Empty);
        }
        // A deactivation is posted as sequence 1 of the card, so it sits beside the issue entry
        // rather than replacing it. Cards without a deactivation time are skipped.
        foreach (var card in batch.DeactivatedCards.Where(g => g.DeactivatedUtc != null))
        {
            // Vouchers and other cards get different descriptions, and the voucher flag also goes
            // to the write-off rules together with the forfeited amount.
            Post(LedgerSource.GiftCard, card.Id, 1, When(card.DeactivatedUtc!.Value), $"BAJA {card.Code}",
                card.Kind == GiftCardKind.Voucher
                    ? $"Baja del bono {card.Code}" : $"Aprovechamiento de la tarjeta {card.Code}",
                PostingRules.GiftCardWriteOff(card.Kind == GiftCardKind.Voucher, card.ForfeitedAmount,
                    card.CustomerId is { } customerId ? customers.GetValueOrDefault(customerId)?.DocumentNumber : null,
                    card.CustomerId is { } customerId2 ? customers.GetValueOrDefault(customerId2)?.Name : null, card.Code, accounts),
                batch.GiftCardMovements.FirstOrDefault(m => m.GiftCardId == card.Id)?.UserId ?? Guid.Empty);
        }

        foreach (var payment in batch.SupplierPayments)
        {
            // A supplier that is not found still posts, with null tax id and name and "proveedor"
            // in the text.
            var supplier = suppliers.GetValueOrDefault(payment.SupplierId);
            Post(LedgerSource.SupplierPayment, payment.Id, 0, When(payment.OccurredUtc), payment.Number,
                $"Pago a {supplier?.Name ?? "proveedor"}",
                PostingRules.SupplierPayment(payment.Method, payment.Amount, supplier?.TaxId, supplier?.Name, payment.Number, accounts),
                payment.UserId, Branch(payment.CashSessionId));
        }
        foreach (var debt in batch.ManualDebts)
        {
            // The side decides both where the party's tax id is looked up and the wording "de"
            // versus "con".
            var receivable = debt.Side == ManualDebtSide.Receivable;
            var taxId = receivable ? customers.GetValueOrDefault(debt.PartyId)?.DocumentNumber : suppliers.GetValueOrDefault(debt.PartyId)?.TaxId;
            // Dated by the debt's own date through the lock, with no branch.
            Post(LedgerSource.ManualDebt, debt.Id, 0, Open(debt.Date), debt.Number,
                $"Deuda manual {(receivable ? "de" : "con")} {debt.PartyName}",
                PostingRules.ManualDebt(receivable, debt.Amount, taxId, debt.PartyName, debt.Number, accounts),
                debt.UserId);
        }

        // Customer advances are posted by their cash receipt.
        foreach (var advance in batch.Advances.Where(a => a.Party != AdvanceParty.Customer))
        {
            // The flag is true for supplier advances and false for every other non-customer party.
            Post(LedgerSource.Advance, advance.Id, 0, When(advance.OccurredUtc),
                advance.Number, $"Anticipo {advance.Number} a {advance.PartyName}",
                PostingRules.AdvanceGiven(advance.Party == AdvanceParty.Supplier, advance.Method, advance.Amount,
                    advance.PartyDocument, advance.PartyName, advance.Number, accounts),
                advance.UserId, Branch(advance.CashSessionId));
        }
        // Applications to a sale are skipped. Of the others, supplier-account ones and the rest
        // get different wording and a different flag for the rules.
        foreach (var used in batch.AdvanceApplications.Where(u => u.Use != AdvanceUse.Sale))
        {
            Post(LedgerSource.AdvanceApplication, used.Id, 0, When(used.OccurredUtc),
                $"{used.AdvanceNumber} cruce", used.Use == AdvanceUse.SupplierAccount
                    ? $"Cruce del anticipo {used.AdvanceNumber} con lo que se le debe a {used.PartyName}"
                    : $"Cruce del anticipo {used.AdvanceNumber} con la cartera de {used.PartyName}",
                PostingRules.AdvanceApplied(used.Use == AdvanceUse.SupplierAccount, used.Amount, used.PartyDocument, used.PartyName, used.AdvanceNumber, accounts),
                used.UserId);
        }

        // The helper returns ready-built entries for the stock movements; each is posted under
        // sequence 0 with its own key, source and date.
        foreach (var entry in await BuildEntriesForStockGroupsAsync(batch.StockMovements, batch, accounts, ct))
            Post(entry.Source, entry.Key, 0, When(entry.OccurredUtc), entry.Voucher, entry.Description,
                entry.Lines, entry.UserId, entry.BranchId);

        // Payroll parties are loaded only when there are runs or voided runs. Otherwise null is
        // passed to the rules.
        var payrollParties = batch.PayrollRuns.Count + batch.VoidedPayrollRuns.Count > 0
            ? await LoadPayrollPartiesAsync(batch.PayrollRuns.Concat(batch.VoidedPayrollRuns), ct) : null;
        // A run is dated at the end of its period, passed through the lock.
        foreach (var run in batch.PayrollRuns)
            Post(LedgerSource.Payroll, run.Id, 0, Open(run.To), run.Number,
                $"Nómina {run.Number} del {run.From:dd/MM/yyyy} al {run.To:dd/MM/yyyy}",
                PostingRules.PayrollRun(run, accounts, payrollParties), run.UserId);
        // A voided run reverses the lines posted for it. If none are found, it reverses the run
        // rebuilt with the same rules.
        foreach (var run in batch.VoidedPayrollRuns.Where(r => r.VoidedUtc != null))
            Post(LedgerSource.Payroll, run.Id, 1, When(run.VoidedUtc!.Value),
                $"{run.Number} anulada", $"Anulación de la nómina {run.Number}: {run.VoidReason}",
                PostingRules.Reverse(Lines(run.Id) ?? PostingRules.PayrollRun(run, accounts, payrollParties), "Anulación"),
                run.UserId);

        // The run lines behind payments and voided payments are loaded once, for the employee's
        // name and document.
        var payrollLineIds = batch.PayrollPayments.Concat(batch.VoidedPayrollPayments).Select(p => p.LineId).Distinct().ToList();
        var payrollLines = payrollLineIds.Count == 0 ? new Dictionary<Guid, PayrollRunLine>()
            : (await data.ListAsync(data.Query<PayrollRunLine>().Where(l => payrollLineIds.Contains(l.Id)), ct))
                .ToDictionary(l => l.Id);
        // A payment whose line is not found interpolates a null name, so the text ends after "a".
        foreach (var payment in batch.PayrollPayments)
            Post(LedgerSource.PayrollPayment, payment.Id, 0, When(payment.OccurredUtc), payment.Number,
                $"Pago de nómina a {payrollLines.GetValueOrDefault(payment.LineId)?.EmployeeName}",
                PayrollSupport(payment), payment.UserId, Branch(payment.CashSessionId));
        // The reversal keeps the branch of the posted original when there is one, and otherwise
        // uses the payment's session.
        foreach (var payment in batch.VoidedPayrollPayments.Where(p => p.VoidedUtc != null))
            Post(LedgerSource.PayrollPayment, payment.Id, 1, When(payment.VoidedUtc!.Value),
                $"{payment.Number} anulado", $"Anulación del pago de nómina {payment.Number}",
                PostingRules.Reverse(Lines(payment.Id) ?? PayrollSupport(payment), "Anulación"),
                payment.UserId, PostedBranch(payment.Id) ?? Branch(payment.CashSessionId));

        // Only earning and redeeming movements affect the ledger; every other loyalty kind is left
        // out.
        var loyaltySteps = batch.LoyaltyMovements
            .Where(m => m.Kind == LoyaltyMovementKind.Earn || m.Kind == LoyaltyMovementKind.Redeem).ToList();
        if (loyaltySteps.Count > 0)
        {
            var loyaltyCustomers = loyaltySteps.Select(m => m.CustomerId).Distinct().ToList();
            var customer = (await data.ListAsync(data.Query<Customer>()
                    .Where(c => loyaltyCustomers.Contains(c.Id)), ct))
                .ToDictionary(c => c.Id);
            foreach (var step in loyaltySteps)
            {
                var person = customer.GetValueOrDefault(step.CustomerId);
                // Redemptions may carry negative points, so the absolute value is used and the
                // direction comes from earned. Redeeming -50 points at a point value of 10 posts
                // 50 points worth 500.
                var points = Math.Abs(step.Points);
                var earned = step.Kind == LoyaltyMovementKind.Earn;
                // Loyalty entries carry no user and no branch.
                Post(LedgerSource.LoyaltyPoints, step.Id, 0, When(step.OccurredUtc),
                    $"PUNTOS {step.Document}",
                    earned
                        ? $"Puntos ganados por {person?.Name ?? "el cliente"} en {step.Document}"
                        : $"Puntos quitados a {person?.Name ?? "el cliente"} por {step.Document}",
                    PostingRules.LoyaltyPoints(earned, points * business.LoyaltyPointValue, points,
                        person?.DocumentNumber, person?.Name, step.Document, accounts),
                    Guid.Empty);
            }
        }

        // Treasury documents follow the same pattern as payroll payments: sequence 0 for the
        // document and sequence 1 for its void.
        foreach (var t in batch.TreasuryDocuments)
            Post(LedgerSource.Treasury, t.Id, 0, When(t.OccurredUtc), t.Number,
                TreasuryDescription(t), PostingRules.Treasury(t, accounts), t.UserId,
                Branch(t.CashSessionId));
        // The reversal is credited to the user who voided the document when known, otherwise to
        // its author.
        foreach (var t in batch.VoidedTreasuryDocuments.Where(t => t.VoidedUtc != null))
            Post(LedgerSource.Treasury, t.Id, 1, When(t.VoidedUtc!.Value),
                $"{t.Number} anulado", $"Anulación de {t.Number}: {t.VoidReason}",
                PostingRules.Reverse(Lines(t.Id) ?? PostingRules.Treasury(t, accounts), "Anulación"),
                t.VoidedById ?? t.UserId, PostedBranch(t.Id) ?? Branch(t.CashSessionId));

        // The reversal is posted under the movement's own id with sequence 1, matching the
        // sequence-0 entry of the movement.
        foreach (var voided in batch.CashMovementVoids)
        {
            // The batch is searched first, then the data.
            var movement = batch.CashMovements.FirstOrDefault(m => m.Id == voided.CashMovementId)
                ?? await data.FirstOrDefaultAsync(data.Query<CashMovement>()
                    .Where(m => m.Id == voided.CashMovementId), ct);
            // A movement that is not found, or that is automatic, is skipped, since neither has an
            // original entry of its own.
            if (movement is not null && !movement.Automatic)
            {
                // The posted lines are preferred. Otherwise Support rebuilds the movement's lines
                // so the reversal mirrors what would have been posted.
                var original = Lines(movement.Id) ?? Support(movement);
                Post(LedgerSource.CashMovement, movement.Id, 1, When(voided.VoidedUtc),
                    $"{MovementVoucher(movement)} anulada", $"Anulación: {voided.Reason}",
                    PostingRules.Reverse(original, "Anulación"),
                    voided.UserId, PostedBranch(movement.Id) ?? Branch(voided.CashSessionId));
            }
        }

        // Las anulaciones de documentos invierten el asiento del original.
        foreach (var voided in batch.DocumentVoids)
        {
            // Each voidable kind picks the ledger source for its reversal. An unknown kind yields
            // the default source.
            var (source, original) = voided.Kind switch
            {
                VoidableDocument.SupplierPayment => (LedgerSource.SupplierPayment, Lines(voided.DocumentId)),
                VoidableDocument.ManualDebt => (LedgerSource.ManualDebt, Lines(voided.DocumentId)),
                VoidableDocument.CashReceipt => (LedgerSource.CashReceipt, Lines(voided.DocumentId)),
                VoidableDocument.Adjustment => (LedgerSource.InventoryAdjustment, Lines(voided.DocumentId)),
                VoidableDocument.Voucher => (LedgerSource.InventoryVoucher, Lines(voided.DocumentId)),
                VoidableDocument.Production => (LedgerSource.Production, Lines(voided.DocumentId)),
                _ => (default, Lines(voided.DocumentId)),
            };
            // When no posted lines are found, the original is rebuilt from the voided document.
            original ??= await BuildOriginalAsync(voided, accounts, ct);
            // Nothing is posted without original lines or a known source; an unknown kind is still
            // rebuilt first and then dropped here.
            if (original == null || source == default) continue;

            // El reverso va a cargo de la misma sucursal que el documento original.
            Post(source, voided.DocumentId, 1, When(voided.VoidedUtc), $"{voided.Number} anulado", $"Anulación de {voided.Number}: {voided.Reason}",
                PostingRules.Reverse(original, "Anulación"), voided.UserId,
                PostedBranch(voided.DocumentId) ?? await VoidedBranchAsync(voided, ct));
        }
        // The entry of a document is written once: a (source id, sequence) already in the journal
        // or added by this batch is skipped.
        void Post(LedgerSource source, Guid sourceId, int sequence, DateOnly date, string voucher,
            string description, List<LedgerLine> lines, Guid userId, Guid? branchId = null)
        {
            // HashSet.Add returns false for a pair already present, which covers both the journal
            // and earlier posts in this batch. An empty line list also writes nothing and leaves
            // the pair free.
            if (lines.Count == 0 || !posted.Add((sourceId, sequence))) return;
            // The entry is stamped with the current time beside the booking date, and each line
            // becomes an account, third party, detail, debit and credit tuple.
            var entry = new JournalEntry(date, clock.UtcNow, source, sourceId, sequence, voucher, description,
                lines.Select(l => (l.Account, (string?)l.ThirdPartyId, (string?)l.ThirdPartyName, l.Detail, l.Debit, l.Credit)),
                userId, branchId);
            data.Add(entry);
            // Only sequence-0 entries are recorded in added, so reversal lookups through book
            // resolve to the document's own entry.
            if (sequence == 0) added[sourceId] = entry;
        }

        // A date inside the closed period posts on the first open day.
        DateOnly Open(DateOnly date) => lck?.PostingDate(date) ?? date;
        // Converts the UTC instant with the business time zone, takes its calendar date, and then
        // applies the lock through Open.
        DateOnly When(DateTime utc) => Open(DateOnly.FromDateTime(clock.ToLocal(utc, business.TimeZoneId)));
        // Returns null when no lines can be reconstructed for the id, which sends callers to their
        // rebuild fallback.
        List<LedgerLine>? Lines(Guid sourceId) => book.Reconstruir(sourceId);
        Guid? PostedBranch(Guid sourceId) => book.Sucursal(sourceId);
        List<LedgerLine> Support(CashMovement m) => book.LineasMovimiento(m);
        // Null when the session id is null or is not among the sessions loaded earlier.
        Guid? Branch(Guid? sessionId) =>
            sessionId is { } id && sessionBranches.TryGetValue(id, out var branch) ? branch : null;
        // Cash payments pass true to the payroll payment rules; the employee's document and name
        // come from the run line and are null when the line is missing.
        List<LedgerLine> PayrollSupport(PayrollPayment p) =>
            PostingRules.PayrollPayment(p.Method == Domain.Payroll.EmployeePayMethod.Cash, p.Amount,
                payrollLines.GetValueOrDefault(p.LineId)?.DocumentNumber,
                payrollLines.GetValueOrDefault(p.LineId)?.EmployeeName, p.Number, accounts);
    }
}
