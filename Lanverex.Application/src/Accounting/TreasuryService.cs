/*
 * Records and reverses treasury documents: payments of liabilities from a till or by transfer,
 * retentions that customers applied against what they owe, and card settlements split into the net
 * deposit and its deductions. Each writing method checks the "treasury.manage" permission,
 * validates the request and builds the document lines. Inside a transaction it allocates a number
 * from the treasury series, adds the document with its side entries (a cash movement or a customer
 * account entry) and an audit entry, and saves once. It then reloads the saved document through
 * GetAsync, which maps it to a DTO carrying the account names from the chart of accounts.
 * Liability balances are read from journal lines, independently of the treasury documents.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Accounting;

/// <summary>
/// Treasury documents: payments of tax and payroll liabilities from a till or the bank, withholdings that
/// customers applied to the business (reducing what they owe), and card settlements from the acquirer.
/// </summary>
public sealed class TreasuryService
{
    /// <summary>
    /// Store for queries and additions; added entities are persisted only when Uow saves.
    /// </summary>
    private readonly IDataStore Data;
    private readonly IUnitOfWork Uow;
    /// <summary>
    /// Wraps each write so that validation failures thrown inside it end the operation before
    /// SaveChangesAsync runs.
    /// </summary>
    private readonly ITransactionRunner TransactionRunner;
    private readonly INumberAllocator Numbers;
    private readonly IAuditLog Audit;
    private readonly IClock Clock;
    private readonly ReferenceData Reference;
    private readonly CashService Cash;

    /// <summary>
    /// Audit action names written with each audit entry; Voided is used for every document kind.
    /// </summary>
    public const string LiabilityPaid = "treasury.liability_paid";
    public const string RetentionRegistered = "treasury.retention_suffered";
    public const string CardSettled = "treasury.card_settlement";
    public const string Voided = "treasury.voided";

    /// <summary>
    /// The obligations whose balances are reported, in display order.
    /// </summary>
    private static readonly LiabilityKind[] Listed =
    [
        LiabilityKind.Vat, LiabilityKind.Inc, LiabilityKind.SourceRetention, LiabilityKind.VatRetention,
        LiabilityKind.IcaRetention, LiabilityKind.AutoRetention,
        LiabilityKind.PayrollWithholding, LiabilityKind.Health, LiabilityKind.Pension, LiabilityKind.Arl,
        LiabilityKind.Parafiscals, LiabilityKind.Salaries, LiabilityKind.Severance, LiabilityKind.SeveranceInterest,
        LiabilityKind.Premium, LiabilityKind.Vacation,
    ];

    public TreasuryService(
        IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers,
        IAuditLog audit, IClock clock, ReferenceData reference, CashService cash)
    {
        Data = data;
        Uow = uow;
        TransactionRunner = tx;
        Numbers = numbers;
        Audit = audit;
        Clock = clock;
        Reference = reference;
        Cash = cash;
    }

    /// <summary>
    /// Display names used both in the balance report and as the detail of payment lines, so every
    /// LiabilityKind.Other line gets the generic "Otra obligación" text whatever account it names.
    /// </summary>
    public static string LiabilityName(LiabilityKind kind) => kind switch
    {
        LiabilityKind.Vat => "IVA por pagar",
        LiabilityKind.Inc => "Impuesto al consumo",
        LiabilityKind.SourceRetention => "Retención en la fuente",
        LiabilityKind.VatRetention => "ReteIVA",
        LiabilityKind.IcaRetention => "ReteICA",
        LiabilityKind.AutoRetention => "Autorretención",
        LiabilityKind.PayrollWithholding => "Retención de nómina",
        LiabilityKind.Health => "Salud (EPS)",
        LiabilityKind.Pension => "Pensión",
        LiabilityKind.Arl => "Riesgos laborales (ARL)",
        LiabilityKind.Parafiscals => "Caja, ICBF y SENA",
        LiabilityKind.Salaries => "Salarios por pagar",
        LiabilityKind.Severance => "Cesantías",
        LiabilityKind.SeveranceInterest => "Intereses de cesantías",
        LiabilityKind.Premium => "Prima de servicios",
        LiabilityKind.Vacation => "Vacaciones",
        _ => "Otra obligación",
    };

    /// <summary>The account each obligation is carried in, from the configured accounting accounts.</summary>
    public static string LiabilityAccount(LiabilityKind kind, AccountingAccountsDto a) => kind switch
    {
        LiabilityKind.Vat => a.Vat,
        LiabilityKind.Inc => a.Inc,
        LiabilityKind.SourceRetention => a.Retentions,
        LiabilityKind.VatRetention => a.RetentionVat,
        LiabilityKind.IcaRetention => a.RetentionIca,
        LiabilityKind.AutoRetention => a.AutoRetentionPayable,
        LiabilityKind.PayrollWithholding => a.PayrollWithholding,
        LiabilityKind.Health => a.PayrollHealthPayable,
        LiabilityKind.Pension => a.PayrollPensionPayable,
        LiabilityKind.Arl => a.PayrollArlPayable,
        LiabilityKind.Parafiscals => a.PayrollParafiscalPayable,
        LiabilityKind.Salaries => a.PayrollSalariesPayable,
        LiabilityKind.Severance => a.PayrollSeverancePayable,
        LiabilityKind.SeveranceInterest => a.PayrollInterestPayable,
        LiabilityKind.Premium => a.PayrollPremiumPayable,
        LiabilityKind.Vacation => a.PayrollVacationPayable,
        _ => throw new AppException(AppErrorKind.Validation, "treasury.account", "Digite la cuenta del pasivo."),
    };

    /// <summary>
    /// Filters by whole local days in the business time zone, with both bounds optional and
    /// inclusive.
    /// </summary>
    public async Task<IReadOnlyList<TreasuryDocumentDto>> GetDocumentsAsync(
        Actor actor, DateOnly? from, DateOnly? to, CancellationToken ct = default)
    {
        actor.Require("treasury.manage");
        var business = await Reference.BusinessAsync(ct);

        IQueryable<TreasuryDocument> query = Data.Query<TreasuryDocument>();
        if (from is { } f)
        {
            // The lower bound is local midnight at the start of the from day, converted to UTC.
            var start = Clock.LocalToUtc(f.ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
            query = query.Where(d => d.OccurredUtc >= start);
        }
        if (to is { } t)
        {
            // The upper bound is exclusive midnight of the day after to, so a to of day D keeps
            // everything up to the end of D in local time.
            var end = Clock.LocalToUtc(t.AddDays(1).ToDateTime(TimeOnly.MinValue), business.TimeZoneId);
            query = query.Where(d => d.OccurredUtc < end);
        }

        // Newest first, capped at 500, so with a wide range the oldest matching documents are left
        // out.
        var docs = await Data.ListAsync(query.OrderByDescending(d => d.OccurredUtc).Take(500), ct);
        return await ToDtosAsync(docs, ct);
    }

    /// <summary>
    /// Reports one row per entry of Listed, in that order, whatever the balance.
    /// </summary>
    public async Task<IReadOnlyList<LiabilityBalanceDto>> GetLiabilityBalancesAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("treasury.manage");
        var business = await Reference.BusinessAsync(ct);
        var accounts = PostingRules.Accounts(business.AccountingAccounts);
        // Several kinds may map to the same account code, so codes are de-duplicated before the
        // query.
        var codes = Listed.Select(k => LiabilityAccount(k, accounts)).Distinct().ToList();
        var lines = await Data.ListAsync(Data.Query<JournalLine>().Where(l => codes.Contains(l.Account)), ct);
        // Liability balances are credit minus debit: credits of 1,000 and debits of 300 on one
        // account give 700 still owed.
        var balances = lines.GroupBy(l => l.Account).ToDictionary(g => g.Key, g => g.Sum(l => l.Credit - l.Debit));
        return Listed.Select(k =>
        {
            var account = LiabilityAccount(k, accounts);
            // An account with no journal lines reports 0; kinds that share an account each show
            // that account's full balance.
            return new LiabilityBalanceDto(k, LiabilityName(k), account, balances.GetValueOrDefault(account));
        }).ToList();
    }

    /// <summary>
    /// Amounts are grouped into lines per liability account; cash comes out of an open till
    /// session, and a transfer needs a reference instead.
    /// </summary>
    public async Task<TreasuryDocumentDto> PayLiabilitiesAsync(Actor actor, LiabilityPaymentRequest r, CancellationToken ct = default)
    {
        actor.Require("treasury.manage");
        // Card and other payment methods are rejected here, before any lookups.
        if (r.Method is not (PayMethod.Cash or PayMethod.Transfer))
            throw new AppException(AppErrorKind.Validation, "treasury.method", "Pague en efectivo o por transferencia.");
        if (r.Method is PayMethod.Transfer && string.IsNullOrWhiteSpace(r.Reference))
            throw new AppException(AppErrorKind.Validation, "treasury.reference", "Digite la referencia de la transferencia.");

        var accounts = PostingRules.Accounts((await Reference.BusinessAsync(ct)).AccountingAccounts);
        var lines = new List<TreasuryLine>();
        // A null line list counts as empty and zero-amount lines are dropped, so a request of only
        // zeros yields a document with no lines.
        foreach (var line in (r.Lines ?? []).Where(l => l.Amount != 0))
        {
            // Any other liability must be a posting subaccount of class 2 in the chart of accounts.
            string code;
            if (line.Kind == LiabilityKind.Other)
            {
                // For Other, the caller gives the account code, which is normalized before the
                // lookup so it matches stored codes.
                code = LedgerAccount.NormalizeCode(line.Account ?? "");
                var account = await Data.FirstOrDefaultAsync(Data.Query<LedgerAccount>().Where(a => a.Code == code), ct)
                              ?? throw new AppException(AppErrorKind.Validation, "treasury.account", $"La cuenta {code} no existe en el plan de cuentas.");
                // Class 2 is tested on the first character of the normalized code; a heading
                // account that does not allow posting is refused even when it is in class 2.
                if (!code.StartsWith('2') || !account.AllowsPosting)
                    throw new AppException(AppErrorKind.Validation, "treasury.account", $"La cuenta {code} no es una subcuenta del pasivo (clase 2).");
            }
            else
            {
                // Known kinds take their account from the configured accounting accounts.
                code = LiabilityAccount(line.Kind, accounts);
            }
            lines.Add(new TreasuryLine(code, LiabilityName(line.Kind), line.Amount));
        }

        // This total is checked against the till's cash; the cash movement itself uses the
        // document's total.
        var total = lines.Sum(l => l.Amount);
        var id = await TransactionRunner.RunAsync(async () =>
        {
            Guid? sessionId = null;
            if (r.Method is PayMethod.Cash)
            {
                // The register is required only for cash and is checked inside the transaction,
                // after the lines were validated.
                if (r.RegisterId is not { } registerId)
                    throw new AppException(AppErrorKind.Validation, "treasury.register", "Indique de qué caja sale el efectivo.");
                // Only an open session of that register can give out cash; a closed till stops the
                // payment with a conflict.
                var session = await Data.FirstOrDefaultAsync(
                    Data.Query<CashSession>().Where(s => s.RegisterId == registerId && s.Status == CashSessionStatus.Open), ct)
                    ?? throw AppException.Conflict("cash.no_session", "Esa caja no tiene un turno abierto. Pague por transferencia o abra el turno.");
                // Called before anything is added, so if it throws, no document, movement or
                // number use is saved.
                await Cash.EnsureCashAvailableAsync(actor, session, total, ct);
                sessionId = session.Id;
            }

            // The number is drawn only after all checks pass, just before the document is built.
            var number = await Numbers.NextAsync(SeriesKind.Treasury, ct);
            var doc = new TreasuryDocument(number, TreasuryKind.LiabilityPayment, Clock.UtcNow, null,
                r.PartyName, r.PartyDocument, (PaymentMethod)r.Method, sessionId, r.Reference, r.Note, lines, actor.UserId, actor.DisplayName);
            Data.Add(doc);

            // The outgoing cash movement is tied to the session and names the party and document
            // number so the till count can be reconciled.
            if (sessionId is { } sid)
                Data.Add(new CashMovement(sid, CashMovementType.Out, doc.Total, $"Pago a {doc.PartyName} ({number})", actor.UserId, actor.DisplayName, Clock.UtcNow, true));

            Audit.Add(new AuditEntry(Clock.UtcNow, LiabilityPaid, actor.UserId, null, actor.Terminal,
                $"{number} {doc.PartyName}: {doc.Total:N0} ({string.Join(", ", lines.Select(l => l.Detail))})"));
            await Uow.SaveChangesAsync(ct);
            return doc.Id;
        }, ct);
        // Reloaded after the transaction so the returned DTO includes account names.
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Records retentions a customer withheld from the business, reducing the customer's balance.
    /// </summary>
    public async Task<TreasuryDocumentDto> RegisterRetentionSufferedAsync(Actor actor, RetentionSufferedRequest r, CancellationToken ct = default)
    {
        actor.Require("treasury.manage");
        var accounts = PostingRules.Accounts((await Reference.BusinessAsync(ct)).AccountingAccounts);
        // All three lines are kept even when an amount is zero, unlike liability payments, which
        // drop zero lines.
        var lines = new List<TreasuryLine>
        {
            new(accounts.RetentionSufferedSource, "Retención en la fuente que le practicaron", r.Source),
            new(accounts.RetentionSufferedVat, "ReteIVA que le practicaron", r.Vat),
            new(accounts.RetentionSufferedIca, "ReteICA que le practicaron", r.Ica),
        };

        var id = await TransactionRunner.RunAsync(async () =>
        {
            // Locking the customer first serializes concurrent writes for the same customer, so
            // two retentions cannot both pass the debt check against the same balance.
            await Data.LockIdAsync<Customer>(r.CustomerId, ct);
            var customer = await Data.FirstOrDefaultAsync(Data.Query<Customer>().Where(c => c.Id == r.CustomerId), ct)
                ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");

            var number = await Numbers.NextAsync(SeriesKind.Treasury, ct);
            var doc = new TreasuryDocument(number, TreasuryKind.RetentionSuffered, Clock.UtcNow, customer.Id, customer.Name, customer.DocumentNumber,
                null, null, r.Reference, r.Note, lines, actor.UserId, actor.DisplayName);

            // The retentions can only reduce what the customer still owes.
            var debt = (await Data.ListAsync(Data.Query<AccountEntry>().Where(e => e.CustomerId == customer.Id), ct))
                .Sum(e => e.Signed);
            // Debt is the sum of the customer's signed account entries; with a debt of 500,
            // retentions of 300, 100 and 200 (600) are refused.
            if (doc.Total > debt)
                throw new AppException(AppErrorKind.Validation, "treasury.retention_over_debt",
                    debt <= 0
                        ? $"{customer.Name} no tiene saldo pendiente: la retención se registra contra una venta a crédito o un abono."
                        : $"Las retenciones ({doc.Total:N0}) superan lo que debe {customer.Name} ({debt:N0}).");

            // The account entry is a Payment carrying the document id, which VoidAsync later uses
            // to find and reverse it.
            Data.Add(doc);
            // The retention cuts the amount owed — never the money paid.
            Data.Add(new AccountEntry(customer.Id, Clock.UtcNow, AccountEntryKind.Payment, doc.Total, number, doc.Id, null, actor.UserId));

            Audit.Add(new AuditEntry(Clock.UtcNow, RetentionRegistered, actor.UserId, null, actor.Terminal,
                $"{number} {customer.Name}: {doc.Total:N0}"));
            await Uow.SaveChangesAsync(ct);
            return doc.Id;
        }, ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Splits a card settlement into the deposited net and the deductions the acquirer kept.
    /// </summary>
    public async Task<TreasuryDocumentDto> RegisterCardSettlementAsync(Actor actor, CardSettlementRequest r, CancellationToken ct = default)
    {
        actor.Require("treasury.manage");
        if (r.Gross <= 0) throw new AppException(AppErrorKind.Validation, "treasury.card_gross", "Digite lo vendido con tarjeta que se liquida.");
        // With gross 100,000, commission 2,000, its VAT 380 and retentions 1,500, 285 and 414, net
        // is 95,421.
        var net = r.Gross - r.Commission - r.CommissionVat - r.SourceRetention - r.VatRetention - r.IcaRetention;
        if (net <= 0) throw new AppException(AppErrorKind.Validation, "treasury.card_net", "La comisión y las retenciones no pueden sumar más que lo liquidado.");

        var accounts = PostingRules.Accounts((await Reference.BusinessAsync(ct)).AccountingAccounts);
        // The net line plus the five deduction lines add back up to the gross amount.
        var lines = new List<TreasuryLine>
        {
            new(accounts.Banks, "Valor consignado", net),
            new(accounts.CardFees, "Comisión del datáfono", r.Commission),
            new(accounts.VatDeductible, "IVA de la comisión", r.CommissionVat),
            new(accounts.RetentionSufferedSource, "Retención en la fuente del adquirente", r.SourceRetention),
            new(accounts.RetentionSufferedVat, "ReteIVA del adquirente", r.VatRetention),
            new(accounts.RetentionSufferedIca, "ReteICA del adquirente", r.IcaRetention),
        };

        // A card settlement carries no customer and never touches the accounts receivable.
        var id = await TransactionRunner.RunAsync(async () =>
        {
            // No cash session and no payment method are recorded, so voiding it adds no cash
            // movement.
            var number = await Numbers.NextAsync(SeriesKind.Treasury, ct);
            var doc = new TreasuryDocument(number, TreasuryKind.CardSettlement, Clock.UtcNow, null, r.PartyName, r.PartyDocument,
                null, null, r.Reference, r.Note, lines, actor.UserId, actor.DisplayName);
            Data.Add(doc);
            Audit.Add(new AuditEntry(Clock.UtcNow, CardSettled, actor.UserId, null, actor.Terminal,
                $"{number} {doc.PartyName}: {r.Gross:N0}, consignado {net:N0}"));
            await Uow.SaveChangesAsync(ct);
            return doc.Id;
        }, ct);
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Marks a document void and undoes its side effects: cash goes back to a till and customer
    /// entries are reversed.
    /// </summary>
    public async Task<TreasuryDocumentDto> VoidAsync(Actor actor, Guid id, VoidTreasuryRequest r, CancellationToken ct = default)
    {
        actor.Require("treasury.manage");
        await TransactionRunner.RunAsync(async () =>
        {
            // Locking the document first serializes concurrent voids of the same document.
            await Data.LockIdAsync<TreasuryDocument>(id, ct);
            var doc = await Data.FirstOrDefaultAsync(Data.Query<TreasuryDocument>().Where(d => d.Id == id), ct)
                      ?? throw AppException.NotFound("treasury.not_found", "Documento no encontrado.");
            // A null request gives an empty reason; any rule against voiding twice is left to the
            // document.
            doc.Void(r?.Reason ?? "", actor.UserId, Clock.UtcNow);

            // Only liability payments made in cash carry a session id.
            if (doc.CashSessionId is { } sid)
            {
                // The money goes back into the till it left: its session if still open, otherwise the
                // register's currently open session.
                var session = await Data.FirstOrDefaultAsync(Data.Query<CashSession>().Where(s => s.Id == sid), ct);
                // Uses the original session if it is still open; if that session no longer exists,
                // there is no till to return to; otherwise it uses the register's currently open
                // session.
                session = session is not null && session.IsOpen
                          ? session
                          : session is null
                              ? null
                              : await Data.FirstOrDefaultAsync(
                                  Data.Query<CashSession>().Where(s => s.RegisterId == session.RegisterId && s.Status == CashSessionStatus.Open), ct);
                // Without an open session the void is refused rather than leaving the returned
                // cash unrecorded.
                if (session is null)
                    throw AppException.Conflict("treasury.void_no_session", "El efectivo del pago debe volver a la caja: abra el turno de esa caja y anule de nuevo.");
                // The incoming movement uses the document total, matching the amount that went
                // out.
                Data.Add(new CashMovement(session.Id, CashMovementType.In, doc.Total, $"Anulación de {doc.Number}", actor.UserId, actor.DisplayName, Clock.UtcNow, true));
            }
            // Card settlements and liability payments have no party id, so only retentions
            // suffered reach this branch.
            if (doc.Kind == TreasuryKind.RetentionSuffered && doc.PartyId is { } customerId)
            {
                // A retention recorded before it was a payment was kept as a charge; each is
                // reversed as it was recorded.
                var entry = await Data.FirstOrDefaultAsync(Data.Query<AccountEntry>().Where(e => e.DocumentId == doc.Id), ct);
                // A Charge entry gets a ChargeReversal; a Payment entry, or no entry found at all,
                // gets a PaymentReversal.
                Data.Add(new AccountEntry(customerId, Clock.UtcNow,
                    entry?.Kind == AccountEntryKind.Charge ? AccountEntryKind.ChargeReversal : AccountEntryKind.PaymentReversal, doc.Total,
                    $"{doc.Number} anulado", doc.Id, null, actor.UserId));
            }

            // The audit text uses the reason as stored on the document after Void.
            Audit.Add(new AuditEntry(Clock.UtcNow, Voided, actor.UserId, null, actor.Terminal, $"{doc.Number} {doc.PartyName}: {doc.VoidReason}"));
            await Uow.SaveChangesAsync(ct);
            return true;
        }, ct);
        // Returns the document reloaded, now showing its void time and reason.
        return await GetAsync(id, ct);
    }

    /// <summary>
    /// Expects the id to exist, as every caller passes an id just saved or loaded; the first mapped
    /// result is returned.
    /// </summary>
    private async Task<TreasuryDocumentDto> GetAsync(Guid id, CancellationToken ct)
    {
        var doc = await Data.ListAsync(Data.Query<TreasuryDocument>().Where(d => d.Id == id), ct);
        return (await ToDtosAsync(doc, ct))[0];
    }

    private async Task<IReadOnlyList<TreasuryDocumentDto>> ToDtosAsync(IReadOnlyList<TreasuryDocument> docs, CancellationToken ct)
    {
        // Each line carries the name of its account from the chart of accounts.
        var codes = docs.SelectMany(d => d.Lines).Select(l => l.Account).Distinct().ToList();
        // The chart lookup is skipped when no document has lines; a code missing from the chart
        // maps to a null name.
        var names = codes.Count == 0
            ? new Dictionary<string, string>()
            : (await Data.ListAsync(Data.Query<LedgerAccount>().Where(a => codes.Contains(a.Code)), ct))
                .ToDictionary(a => a.Code, a => a.Name);
        return docs.Select(d => new TreasuryDocumentDto(
            d.Id, d.Number, (TreasuryKindDto)d.Kind, d.OccurredUtc, d.PartyName, d.PartyDocument, (PayMethod?)d.Method, d.Reference, d.Note, d.Total, d.UserName,
            d.Lines.Select(l => new TreasuryLineDto(l.Account, names.GetValueOrDefault(l.Account), l.Detail, l.Amount)).ToList(),
            d.VoidedUtc, d.VoidReason)).ToList();
    }
}
