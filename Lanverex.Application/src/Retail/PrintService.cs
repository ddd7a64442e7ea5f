/*
 * Turns sales, cash sessions, receipts, advances, quotes and layaways into PrintDocumentDto
 * values: ordered lists of logical PrintLine entries that a client renders. Each document method
 * first asks DesignedDocuments for a tenant template under a fixed key such as "venta-tiquete" or
 * "caja-informe", usually scoped to a branch, and returns that result when one comes back.
 * Otherwise it builds the classic layout in a fixed order: Header, the document's own body lines,
 * then Footer, which ends with a cut. A branch is found by going from the cash register record to
 * its BranchId through BranchOfAsync, and SiteAsync adds a branch block to the header only when at
 * least two active branches exist. Money, Local and Qty keep amounts, dates and quantities in one
 * format across every document.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Reporting;
using Lanverex.Application.Reporting.Documents;
using Lanverex.Contracts;
using Lanverex.Countries;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Builds printable documents from business data. Platform-neutral: produces logical
/// lines that the client renders for thermal, letter or PDF output.
/// A tenant's designed template, when one is assigned, takes precedence over the classic layout.
/// </summary>
public sealed class PrintService(
    ReferenceData reference, IBrandProvider brand, IClock clock,
    PosService pos, CashService cash, IDataStore data,
    SaleFiscalInfoReader fiscal, DesignedDocuments designs,
    DocumentFrameService frames)
{
    // ─── Ticket de venta ──────────────────────

    /// <param name="copy">Reimpresión del comprobante, marcada como copia.</param>
    public async Task<PrintDocumentDto> SaleTicketAsync(Guid saleId, bool openDrawer, CancellationToken ct = default,
        bool copy = false)
    {
        // The register is read from the sale row rather than from the caller, so a reprint
        // resolves the branch where the sale was rung up; an unknown sale or one without a
        // register yields null, and the design lookup then gets a null branch.
        var registerId = await data.FirstOrDefaultAsync(
            data.Query<Sale>().Where(s => s.Id == saleId).Select(s => s.RegisterId), ct);
        var branch = await BranchOfAsync(registerId, ct);

        // The tenant's own design wins: when an explicit «Ticket de venta» is assigned
        // to this branch or as the default, its layout renders the same receipt.
        var designed = await designs.TryPrintAsync("venta-tiquete", saleId, branch,
            title: "Venta", ct, new DocumentLoadOptions(Copy: copy));
        // A designed ticket carries no drawer rule of its own, so the sale is loaded here only to
        // decide it.
        if (designed is not null)
        {
            var sale = await pos.GetSaleAsync(saleId, ct);
            // The drawer opens only when the caller asked for it and at least one payment of the
            // sale is cash; a card-only sale never kicks the drawer on a designed ticket.
            return designed with
            {
                OpenDrawer = openDrawer && sale.Payments.Any(p => p.Method == PayMethod.Cash),
            };
        }

        // The register id already looked up is handed on, so the classic path does not query the
        // sale's register a second time.
        return await ClassicSaleTicketAsync(saleId, registerId, openDrawer, copy, ct);
    }

    /// <summary>
    /// The sale rendered as a full letter page from its own designed template;
    /// null when the tenant has no such design assigned.
    /// </summary>
    public async Task<byte[]?> SalePageAsync(Guid saleId, CancellationToken ct = default)
    {
        // The same register-to-branch lookup as the ticket, but under the "venta-hoja" key and
        // with no classic fallback: a null from TryPdfAsync reaches the caller unchanged.
        var registerId = await data.FirstOrDefaultAsync(
            data.Query<Sale>().Where(s => s.Id == saleId).Select(s => s.RegisterId), ct);
        var branch = await BranchOfAsync(registerId, ct);
        return await designs.TryPdfAsync("venta-hoja", saleId, branch, ct);
    }

    /// <summary>
    /// A null register returns null without touching the store; otherwise the BranchId is cast to
    /// Guid? so that a register id matching no row gives null instead of Guid.Empty.
    /// </summary>
    private Task<Guid?> BranchOfAsync(Guid? registerId, CancellationToken ct) =>
        registerId is not { } rid ? Task.FromResult<Guid?>(null)
            : data.FirstOrDefaultAsync(
                data.Query<CashRegister>().Where(x => x.Id == rid).Select(x => (Guid?)x.BranchId), ct);

    /// <summary>
    /// Classic receipt: gathers the sale, the business profile, the fiscal footer and an optional
    /// title, then hands all layout decisions to SaleTicketLayout.Build.
    /// </summary>
    private async Task<PrintDocumentDto> ClassicSaleTicketAsync(
        Guid saleId, Guid? registerId, bool openDrawer, bool copy, CancellationToken ct)
    {
        var sale = await pos.GetSaleAsync(saleId, ct);
        var business = await reference.BusinessAsync(ct);

        // Both stay null when the fiscal reader returns nothing, so a plain sale with no fiscal
        // document gets neither a fiscal footer nor a fiscal title.
        List<PrintLine>? electronicFooter = null;
        // Title-level markers («DEVOLUCIÓN», «CONSUMIDOR FINAL») come from whatever fiscal
        // document was issued — registered or electronic.
        string? documentTitle = null;
        if (await fiscal.ReadAsync(sale, ct) is { } info)
        {
            electronicFooter = ElectronicFooter(info);
            // An electronic document takes its title from sale.ElectronicKind further down, so
            // FiscalTitle is used only for the non-electronic case, and only one of the two title
            // sources applies to a given document.
            if (!info.IsElectronic) documentTitle = info.FiscalTitle;
        }

        // The footer is built into its own list here because Build receives it as a separate
        // argument, not appended after the body.
        var footer = new List<PrintLine>();
        Footer(footer);

        // Addresses the sale's site when it has several branches, so a receipt printed at
        // the second store shows that store. The register record is the honest key — the
        // cashier's current default may have moved since the sale was rung up.
        return SaleTicketLayout.Build(sale, Header(business, await SiteAsync(registerId, ct)), footer,
            Local(sale.IssuedUtc, business.TimeZoneId), business.ShowTaxBreakdown, copy, openDrawer,
            // El título no se inventa: sólo un documento electrónico tiene título propio.
            sale.ElectronicKind is { } kind ? ElectronicTitle(kind) : null, electronicFooter, business.TicketFooter, documentTitle);
    }

    /// <summary>
    /// The site and receipt defaults the POS needs to lay out its live preview the same
    /// way the backend prints: branch addresses, the footer, and whether tax lines show.
    /// </summary>
    public async Task<(IReadOnlyList<PrintLine> Site, IReadOnlyList<PrintLine> Footer, bool ShowTax)>
        TicketFrameAsync(Guid registerId, CancellationToken ct = default)
    {
        // Builds the header, footer and tax flag through the same Header, SiteAsync and Footer
        // calls as the classic ticket, so the POS preview and the printed receipt cannot drift
        // apart.
        var business = await reference.BusinessAsync(ct);
        var footer = new List<PrintLine>();
        Footer(footer);
        return (Header(business, await SiteAsync(registerId, ct)), footer, business.ShowTaxBreakdown);
    }

    /// <summary>
    /// The ticket design assigned to the register's branch, when it is a roll and a
    /// sale ticket — what the POS's own preview draws from. Printing mirrors this
    /// path exactly; null means the classic ticket is the design in force.
    /// </summary>
    public async Task<(string LayoutJson, DocumentFrame Frame)?> OfflineTicketDesignAsync(
        Guid registerId, CancellationToken ct = default)
    {
        // The branch comes from the register, so a register in another branch can receive a
        // different assigned design.
        var template = await designs.AssignedAsync("venta-tiquete",
            await BranchOfAsync(registerId, ct), ct);
        // A template counts only when its layout parses as a roll and its source key is
        // "doc:venta", compared case-insensitively; a letter-size design or one bound to other
        // data returns null, and the POS then previews the classic ticket.
        if (template is null || !ReportLayout.FromJson(template.LayoutJson).IsRoll ||
            !string.Equals(template.SourceKey, "doc:venta", StringComparison.OrdinalIgnoreCase))
            return null;

        // The frame is built for the same register the template was resolved for, and the layout
        // JSON is returned as stored, not re-serialized.
        var frame = await frames.BuildAsync(registerId, null, ct);
        return (template.LayoutJson, frame);
    }

    // ─── Reporte X / Z ────────────────────────

    public async Task<PrintDocumentDto> CashReportAsync(Actor actor, Guid sessionId, CancellationToken ct = default)
    {
        // r.IsFinal picks between the Z (closing) and the X (partial) report throughout this
        // method; the title given to the design matches the title of the classic document returned
        // at the end.
        var r = await cash.ReportAsync(actor, sessionId, ct);
        if (await designs.TryPrintAsync(
                "caja-informe", sessionId, await BranchOfAsync(r.Session.RegisterId, ct),
                title: r.IsFinal ? $"Z {r.Number}" : "Informe X", ct) is { } designed)
            return designed;

        // From here on the classic X/Z layout is built; everything below runs only when no design
        // was returned.
        var business = await reference.BusinessAsync(ct);
        var lines = Header(business, await SiteAsync(r.Session.RegisterId, ct));
        lines.Add(new PrintLine(PrintLineKind.Text, r.IsFinal ? "INFORME Z " + r.Number : "INFORME X (PARCIAL)", PrintAlign.Center, true, true));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Caja", Right: r.Session.RegisterName));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Apertura", Right: Local(r.Session.OpenedUtc, business.TimeZoneId) + " " + r.Session.OpenedBy));
        // The closing line appears only for a closed session, so an X report taken mid-shift shows
        // just the opening.
        if (r.Session.ClosedUtc is { } closed)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Cierre", Right: Local(closed, business.TimeZoneId) + " " + r.Session.ClosedBy));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Generado", Right: Local(r.GeneratedUtc, business.TimeZoneId)));
        lines.Add(new PrintLine(PrintLineKind.Separator));

        // Electronic and point-of-sale documents are two independent series, each with
        // its own total — they never merge into one.
        lines.Add(new PrintLine(PrintLineKind.Columns, $"Ventas ({r.SalesCount})", Right: Money(r.NetTotal + r.ReturnsTotal)));
        // The Ventas line above shows NetTotal plus ReturnsTotal, and returns print here as a
        // negative, so the two read down to TOTAL NETO; for example NetTotal 900 and ReturnsTotal
        // 100 print Ventas 1000, Devoluciones -100, TOTAL NETO 900.
        lines.Add(new PrintLine(PrintLineKind.Columns, $"Devoluciones ({r.ReturnsCount})", Right: "-" + Money(r.ReturnsTotal)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Descuentos", Right: Money(r.Discounts)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Base", Right: Money(r.Base)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Impuestos", Right: Money(r.Tax)));
        // Only the first liquor-tax entry is surfaced here beside the general tax total; the same
        // amount appears again in the per-tax list below.
        if (r.ByTax.FirstOrDefault(t => t.Type == TaxType.LiquorTax) is { } icl)
            lines.Add(new PrintLine(PrintLineKind.Columns, "ICL licores", Right: Money(icl.Tax)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "TOTAL NETO", Bold: true, Right: Money(r.NetTotal)));
        // These two indented lines split TOTAL NETO between the two document series described
        // above.
        lines.Add(new PrintLine(PrintLineKind.Columns, "  Documentos POS", Right: Money(r.InternalTotal)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "  Documentos electrónicos", Right: Money(r.ElectronicTotal)));
        lines.Add(new PrintLine(PrintLineKind.Separator));

        lines.Add(new PrintLine(PrintLineKind.Text, "Medios de pago", Bold: true));
        // Payment methods are grouped by the name the ticket shows, falling back to the
        // fixed kind when no names were recorded.
        if (r.ByMethodName is not null && r.ByMethodName.Count > 0)
        {
            // When named methods exist they replace the kind grouping entirely; the two lists are
            // never printed together.
            foreach (var m in r.ByMethodName)
                lines.Add(new PrintLine(PrintLineKind.Columns, m.Name, Right: Money(m.Net)));
        }
        else foreach (var m in r.ByMethod)
            lines.Add(new PrintLine(PrintLineKind.Columns, KindName(m.Method), Right: Money(m.Net)));

        lines.Add(new PrintLine(PrintLineKind.Text, "Impuestos", Bold: true));
        // Each ordinary tax prints "code percent%" with base and tax; the 0.## format drops
        // trailing zeros, so 19.00 prints "19%" and 8.50 prints "8.5%". Liquor tax has no
        // base/percent pair and prints its tax alone.
        foreach (var t in r.ByTax)
            lines.Add(t.Type == TaxType.LiquorTax
                ? new PrintLine(PrintLineKind.Columns, "ICL licores", Right: Money(t.Tax))
                : new PrintLine(PrintLineKind.Columns, $"{t.TaxCode} {t.Percent:0.##}%", Right: Money(t.Base) + " / " + Money(t.Tax)));

        lines.Add(new PrintLine(PrintLineKind.Separator));
        // Opening float is a tenant amount too — segmented and decimal-marked alike.
        lines.Add(new PrintLine(PrintLineKind.Columns, "Base inicial", Right: Money(r.Session.OpeningAmount)));
        // The fiscal printer's own Z counter and machine serial print only when the session
        // recorded one.
        if (r.Session.FiscalZNumber is { } z)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Z de la impresora fiscal", Right: $"{z} {r.Session.FiscalMachineSerial}"));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Entradas", Right: Money(r.CashIn)));
        // Outflows carry a leading minus, as returns do above, so every subtracted amount reads as
        // negative on paper.
        lines.Add(new PrintLine(PrintLineKind.Columns, "Salidas", Right: "-" + Money(r.CashOut)));

        // Voided cash movements stay listed, flagged and outside the sums — the
        // cashier still accounts for every drawer movement of the shift.
        var voided = r.Movements.Where(m => m.Void is not null).ToList();
        // The count and the total of voided movements are shown only when there is at least one;
        // the amount sums their face values.
        if (voided.Count > 0)
            lines.Add(new PrintLine(PrintLineKind.Columns, $"Anuladas ({voided.Count}, no suman)",
                Right: Money(voided.Sum(m => m.Amount))));

        // Expected cash in the tenant currency goes through Money; foreign currencies below print
        // their own symbol with two decimals instead.
        lines.Add(new PrintLine(PrintLineKind.Columns, "Efectivo esperado", Bold: true, Right: Money(r.ExpectedCash)));
        foreach (var f in r.ForeignCash ?? [])
            lines.Add(new PrintLine(PrintLineKind.Columns, "Efectivo " + f.Currency + " esperado", Bold: true,
                Right: $"{f.Symbol} {f.Expected:N2}"));
        // Each count prints the counted amount and its difference, where zero counts as Sobrante
        // and is not bold; for example Difference -5 prints "Faltante" in bold with 5, because the
        // sign is carried by the label and the amount is its absolute value.
        foreach (var c in r.Session.Counts)
        {
            // Money2 captures the current count, so foreign-currency counts print as "1,234.50
            // USD"-style values while local counts keep tenant money formatting.
            string Money2(decimal v) => c.Currency is not null ? $"{v:N2} {c.Currency}" : Money(v);
            var label = KindName(c.Method) + (c.Currency is not null ? " " + c.Currency : "");
            lines.Add(new PrintLine(PrintLineKind.Columns, label + " contado", Right: Money2(c.Counted)));
            lines.Add(new PrintLine(PrintLineKind.Columns,
                c.Difference >= 0 ? "  Sobrante" : "  Faltante", Bold: c.Difference != 0, Right: Money2(Math.Abs(c.Difference))));
        }

        // The denomination breakdown follows the per-method counts and is skipped entirely when
        // the report has none.
        AddDenominations(lines, r);

        // Offline sales that reached the server after the close are reported as their own block,
        // so the Z totals above are not silently changed.
        if (r.LateSalesCount > 0)
        {
            lines.Add(new PrintLine(PrintLineKind.Separator));
            lines.Add(new PrintLine(PrintLineKind.Text, "Diferencia posterior al cierre", Bold: true));
            lines.Add(new PrintLine(PrintLineKind.Columns, $"Ventas sin conexión ({r.LateSalesCount})",
                Right: Money(r.LateSalesTotal)));
            lines.Add(new PrintLine(PrintLineKind.Columns, "  En efectivo", Right: Money(r.LateCash)));
        }

        lines.Add(new PrintLine(PrintLineKind.Feed));
        lines.Add(new PrintLine(PrintLineKind.Text, "Firma: ____________________", Align: PrintAlign.Center));

        // Footer appends the feed and cut, so nothing may be added to the list after this call.
        Footer(lines);
        return new PrintDocumentDto(r.IsFinal ? "Z " + r.Number : "Informe X", lines);
    }

    /// <summary>
    /// The counting sheet handed to the closer — the session as counted, per payment
    /// method and currency, with the cash split into its denominations.
    /// </summary>
    public async Task<PrintDocumentDto> CashCountAsync(Actor actor, Guid sessionId, CancellationToken ct = default)
    {
        // The counting sheet uses the counted view of the session rather than the full report;
        // Number is present only when there is a close number.
        var r = await cash.CountedAsync(actor, sessionId, ct);
        // The design title follows the same rule as the classic title at the end: "Conteo n" with
        // a close number, "Conteo de caja" without one.
        if (await designs.TryPrintAsync(
                "caja-conteo", sessionId, await BranchOfAsync(r.Session.RegisterId, ct),
                title: r.Number is { } n ? "Conteo " + n : "Conteo de caja", ct) is { } designed)
            return designed;

        var business = await reference.BusinessAsync(ct);
        var lines = Header(business, await SiteAsync(r.Session.RegisterId, ct));
        lines.Add(new PrintLine(PrintLineKind.Text, "CONTEO DE CAJA", PrintAlign.Center, true, true));
        // The close number line appears only for a closed count.
        if (r.Number is { } close)
            lines.Add(new PrintLine(PrintLineKind.Text, "Cierre " + close, Align: PrintAlign.Center));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Caja", Right: r.Session.RegisterName));
        // The cashier is whoever closed the session, else whoever opened it.
        lines.Add(new PrintLine(PrintLineKind.Columns, "Cajero",
            Right: r.Session.ClosedBy ?? r.Session.OpenedBy));
        // The shift line shows the opening time and who opened, while Cajero above may name the
        // closer.
        lines.Add(new PrintLine(PrintLineKind.Columns, "Turno",
            Right: Local(r.Session.OpenedUtc, business.TimeZoneId) + " " + r.Session.OpenedBy));
        if (r.Session.ClosedUtc is { } closed)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Cierre", Right: Local(closed, business.TimeZoneId)));

        // The cash divided into denominations, exactly as the closer counted it.
        AddDenominations(lines, r);
        // The separator sits after the denomination block, or directly after the header fields
        // when there are no denominations.
        lines.Add(new PrintLine(PrintLineKind.Separator));

        // Labels depend on currency first, then method: foreign counts read "EFECTIVO code
        // CONTADO", local cash "EFECTIVO CONTADO", and any other method "name entregado"; only
        // cash-method counts are bold.
        foreach (var c in r.Session.Counts)
        {
            var label = c.Currency is not null
                ? "EFECTIVO " + c.Currency + " CONTADO"
                : c.Method == PayMethod.Cash ? "EFECTIVO CONTADO" : KindName(c.Method) + " entregado";
            // Foreign currency counts print with cents beside their code.
            lines.Add(new PrintLine(PrintLineKind.Columns, label, Bold: c.Method == PayMethod.Cash,
                Right: c.Currency is not null ? $"{c.Counted:N2} {c.Currency}" : Money(c.Counted)));
        }

        // Two signature lines are printed, one for who hands the drawer over and one for who
        // receives it, each preceded by a feed.
        lines.Add(new PrintLine(PrintLineKind.Feed));
        lines.Add(new PrintLine(PrintLineKind.Text, "Entrega: ____________________", Align: PrintAlign.Center));
        lines.Add(new PrintLine(PrintLineKind.Feed));
        lines.Add(new PrintLine(PrintLineKind.Text, "Recibe: ____________________", Align: PrintAlign.Center));

        Footer(lines);
        return new PrintDocumentDto(r.Number is { } n2 ? "Conteo " + n2 : "Conteo de caja", lines);
    }

    /// <summary>
    /// Shared by the X/Z report and the counting sheet; a null or empty denomination list adds
    /// nothing, not even the separator.
    /// </summary>
    private static void AddDenominations(List<PrintLine> lines, CashReportDto r)
    {
        // The pattern covers both null and an empty list, so callers need no guard of their own.
        if (r.Denominations is not { Count: > 0 } denominations) return;
        lines.Add(new PrintLine(PrintLineKind.Separator));
        lines.Add(new PrintLine(PrintLineKind.Text, "Conteo del efectivo", Bold: true));
        foreach (var d in denominations)
            lines.Add(new PrintLine(PrintLineKind.Columns,
                $"{d.Quantity} x {Money(d.Value)}", Right: Money(d.Subtotal)));
        // The total is summed from the printed subtotals rather than read from the report, so it
        // always matches the rows above; 3 x 50 (150) and 2 x 20 (40) print Total contado 190.
        lines.Add(new PrintLine(PrintLineKind.Columns, "Total contado", Bold: true,
            Right: Money(denominations.Sum(d => d.Subtotal))));
    }

    /// <summary>The display name of a fixed payment kind.</summary>
    private static string KindName(PayMethod m) => m switch
    {
        PayMethod.Cash => "Efectivo",
        PayMethod.Card => "Tarjeta",
        PayMethod.Transfer => "Transferencias",
        _ => m.ToString(),
    };

    /// <summary>
    /// Kept as a forwarder so code in this assembly can reach the ticket layout's payment label
    /// through this class.
    /// </summary>
    internal static string PaymentLabel(SalePaymentDto p) => SaleTicketLayout.PaymentLabel(p);

    /// <summary>
    /// The branch that issued a register's invoices — present only when the tenant
    /// operates more than one site, so a single-branch receipt prints exactly as before.
    /// </summary>
    private async Task<Branch?> SiteAsync(Guid? registerId, CancellationToken ct)
    {
        // Up to three queries: the active-branch count, the register, and its branch; any missing
        // step returns null, and Header then falls back to business-level data.
        if (registerId is not { } rid) return null;
        // With fewer than two active branches no site is returned, so single-branch tenants never
        // get a "Sede" line.
        if (await data.CountAsync(data.Query<Branch>().Where(x => x.IsActive), ct) < 2) return null;
        var register = await data.FirstOrDefaultAsync(data.Query<CashRegister>().Where(x => x.Id == rid), ct);
        return register is null ? null
            : await data.FirstOrDefaultAsync(data.Query<Branch>().Where(x => x.Id == register.BranchId), ct);
    }

    /// <summary>
    /// Builds the header block shared by every classic document: logo, names, tax identity, regime,
    /// responsibilities, notes, site, address, phone and custom header lines, ending with a
    /// separator.
    /// </summary>
    private List<PrintLine> Header(BusinessProfile b, Branch? site = null)
    {
        var lines = new List<PrintLine>();
        // Logo first, only when the tenant has one.
        if (reference.BusinessLogoDataUrl(b) is { } logo)
            lines.Add(new PrintLine(PrintLineKind.Logo, logo, Align: PrintAlign.Center));
        // The trade name, or the legal name when none is set, is the bold headline; the legal name
        // is repeated below only when it differs from the trade name.
        lines.Add(new PrintLine(PrintLineKind.Text, b.TradeName ?? b.Name, PrintAlign.Center, true, true));
        if (b.TradeName is not null && b.TradeName != b.Name)
            lines.Add(new PrintLine(PrintLineKind.Text, b.Name, Align: PrintAlign.Center));

        // The identification line comes from the country rules when they are registered;
        // without them it prints the NIT with its check digit.
        if (CustomerDocuments.CountryRules is { } doc)
        {
            // With country rules registered, a blank tax ID prints no identification line at all;
            // the label comes from CountryFormat.Term and the number from the rules' own NIT
            // display.
            if (!string.IsNullOrWhiteSpace(b.TaxId))
                lines.Add(new PrintLine(PrintLineKind.Text, CountryFormat.Term("id_tributario", "RIF") + " " + doc.Display(DocumentType.Nit, b.TaxId), Align: PrintAlign.Center));
        }
        else if (TaxIds.Digits(b.TaxId) is [_, ..] digits)
        {
            // The list pattern requires at least one extracted digit, so a tax ID with no digits
            // prints nothing; "900123456" prints as "NIT 900123456-" followed by its computed
            // check digit.
            lines.Add(new PrintLine(PrintLineKind.Text,
                $"NIT {digits}-{TaxIds.CheckDigit(digits)}", Align: PrintAlign.Center));
        }
        // The regime text prints exactly as stored, with no formatting.
        if (b.TaxRegime is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, b.TaxRegime, Align: PrintAlign.Center));

        // Responsibility labels print only without registered country rules;
        // "No responsable" never prints.
        var responsibilities = CustomerDocuments.CountryRules is not null
            ? new List<string>()
            : TaxCatalog.Responsibilities
                .Where(r => r.Code != "R-99-PN" &&
                            b.Responsibilities.Split(';', StringSplitOptions.TrimEntries).Contains(r.Code))
                .Select(r => r.Name).ToList();
        // The stored codes are split on ';' with trimming and matched against the catalog, so
        // names print in catalog order, not stored order, joined with " · ".
        if (responsibilities.Count > 0)
            lines.Add(new PrintLine(PrintLineKind.Text, string.Join(" · ", responsibilities), Align: PrintAlign.Center));
        // Split into lines like the ticket header below: a disclosure is often more than one line.
        if (b.TaxNote is not null)
            foreach (var note in b.TaxNote.Split('\n'))
                lines.Add(new PrintLine(PrintLineKind.Text, note.TrimEnd(), Align: PrintAlign.Center));

        // The site name line appears only when SiteAsync returned a branch, which already requires
        // more than one active branch.
        if (site is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, "Sede " + site.Name, Align: PrintAlign.Center, Bold: true));
        // A site address replaces the business address and city entirely; without a site the
        // non-null parts are joined, so Address "Calle 1" with a null City prints just "Calle 1",
        // and two nulls give an empty string that the length check skips.
        var address = site?.Address ?? string.Join(" · ",
            new[] { b.Address, b.City }.Where(x => x is not null));
        if (address.Length > 0)
            lines.Add(new PrintLine(PrintLineKind.Text, address, Align: PrintAlign.Center));
        // The phone follows the same site-first fallback as the address, and the line is omitted
        // when both are null.
        if ((site?.Phone ?? b.Phone) is { } phone)
            lines.Add(new PrintLine(PrintLineKind.Text, "Tel. " + phone, Align: PrintAlign.Center));
        // Every line of the ticket header prints.
        if (b.TicketHeader is not null)
            foreach (var extra in b.TicketHeader.Split('\n'))
                lines.Add(new PrintLine(PrintLineKind.Text, extra.TrimEnd(), Align: PrintAlign.Center));

        // The closing separator belongs to the header, so callers append their title right after
        // it.
        lines.Add(new PrintLine(PrintLineKind.Separator));
        return lines;
    }

    /// <summary>
    /// Appends the brand message, falling back to the product name, then a feed and a cut; callers
    /// invoke it last because the cut ends the paper.
    /// </summary>
    private void Footer(List<PrintLine> lines)
    {
        var msg = brand.Current.TicketFooter ?? brand.Current.ProductName;
        lines.Add(new PrintLine(PrintLineKind.Text, msg, Align: PrintAlign.Center));
        lines.Add(new PrintLine(PrintLineKind.Feed));
        lines.Add(new PrintLine(PrintLineKind.Cut));
    }

    /// <summary>
    /// Every printed timestamp goes through the tenant's time zone and the same day/month/year
    /// 24-hour format.
    /// </summary>
    private string Local(DateTime utc, string tz) => clock.ToLocal(utc, tz).ToString("dd/MM/yyyy HH:mm");

    /// <summary>
    /// All tenant amounts funnel through CountryFormat so separators and decimal marks stay
    /// consistent across documents.
    /// </summary>
    private static string Money(decimal value) => CountryFormat.Money(value);

    /// <summary>
    /// Whole quantities print without decimals and others with up to three: 3.000 prints "3", 2.5
    /// prints "2.5", 1.23456 prints "1.235".
    /// </summary>
    private static string Qty(decimal q) => q == decimal.Truncate(q) ? q.ToString("0") : q.ToString("0.###");

    // ─── Comprobantes: recibos, anticipos, cotizaciones y apartados ──

    public async Task<PrintDocumentDto> ReceiptAsync(Guid receiptId, CancellationToken ct = default)
    {
        // A missing receipt throws NotFound instead of printing an empty document.
        var receipt = await data.FirstOrDefaultAsync(data.Query<CashReceipt>().Where(x => x.Id == receiptId), ct)
            ?? throw AppException.NotFound("receipt.not_found", "Recibo no encontrado.");
        // The receipt design is scoped to the receipt's own branch and titled with its number; the
        // drawer opens only for a cash receipt, as on the classic path.
        if (await designs.TryPrintAsync("recibo-tiquete", receiptId, receipt.BranchId, receipt.Number, ct) is
            { } receiptDesign)
            return receiptDesign with { OpenDrawer = receipt.Method == PaymentMethod.Cash };
        var business = await reference.BusinessAsync(ct);
        // The customer is optional; without one the Cliente line and the credit balance are both
        // skipped.
        Customer? customer = receipt.CustomerId is { } cid
            ? await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == cid), ct) : null;

        // Called without a site, so receipts never carry the branch block even for multi-branch
        // tenants.
        var lines = Header(business);
        lines.Add(new PrintLine(PrintLineKind.Text, "RECIBO DE CAJA", Align: PrintAlign.Center, Bold: true));
        lines.Add(new PrintLine(PrintLineKind.Text, "No. " + receipt.Number, Align: PrintAlign.Center, Bold: true));
        lines.Add(new PrintLine(PrintLineKind.Columns, Local(receipt.IssuedUtc, business.TimeZoneId), Right: receipt.UserName));
        if (customer is not null)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Cliente: " + customer.Name, Right: customer.DocumentNumber));
        lines.Add(new PrintLine(PrintLineKind.Separator));
        // The purpose label pairs with the number of the document the receipt applies to, or blank
        // when there is none.
        lines.Add(new PrintLine(PrintLineKind.Columns, CommercialService.PurposeLabel(receipt.Purpose), Right: receipt.TargetNumber ?? ""));
        // VALOR is the amount applied; the method line below shows what was tendered, which can be
        // larger, and Cambio prints only when the stored change is above zero.
        lines.Add(new PrintLine(PrintLineKind.Columns, "VALOR", PrintAlign.Left, true, true, Money(receipt.Amount)));
        lines.Add(new PrintLine(PrintLineKind.Columns, receipt.MethodName, Right: Money(receipt.Tendered)));
        if (receipt.Reference is not null)
            lines.Add(new PrintLine(PrintLineKind.Columns, "  Referencia", Right: receipt.Reference));
        if (receipt.Change > 0)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Cambio", Bold: true, Right: Money(receipt.Change)));
        if (receipt.Note is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, "Nota: " + receipt.Note));

        // Balance left after this receipt, so the receiver knows where the account stands.
        if (receipt.Purpose == ReceiptPurpose.CreditPayment && customer is not null)
        {
            // The balance sums the signed amounts of every account entry of the customer, loaded
            // into memory; it is shown only for credit payments.
            var balance = (await data.ListAsync(
                data.Query<AccountEntry>().Where(e => e.CustomerId == customer.Id), ct))
                .Sum(e => e.Signed);
            lines.Add(new PrintLine(PrintLineKind.Columns, "Saldo pendiente", Right: Money(balance)));
        }

        // Layaway totals print only when the purpose is a layaway payment, a target id is set, and
        // that layaway still exists; otherwise the block is skipped without error.
        if (receipt.Purpose == ReceiptPurpose.LayawayPayment && receipt.TargetId is { } lid &&
            await data.FirstOrDefaultAsync(data.Query<Layaway>().Where(l => l.Id == lid), ct) is { } layaway)
        {
            lines.Add(new PrintLine(PrintLineKind.Columns, "Total del apartado", Right: Money(layaway.Total)));
            lines.Add(new PrintLine(PrintLineKind.Columns, "Abonado", Right: Money(layaway.Paid)));
            lines.Add(new PrintLine(PrintLineKind.Columns, "Saldo", Bold: true, Right: Money(layaway.Balance)));
        }

        // The barcode encodes the receipt number, the same value used as the document title.
        lines.Add(new PrintLine(PrintLineKind.Barcode, receipt.Number, Align: PrintAlign.Center));
        Footer(lines);
        return new PrintDocumentDto(receipt.Number, lines, OpenDrawer: receipt.Method == PaymentMethod.Cash);
    }

    /// <summary>
    /// Prints an advance to or from a customer, employee or supplier; a missing advance throws
    /// NotFound.
    /// </summary>
    public async Task<PrintDocumentDto> AdvanceAsync(Guid advanceId, CancellationToken ct = default)
    {
        var a = await data.FirstOrDefaultAsync(data.Query<Advance>().Where(x => x.Id == advanceId), ct)
            ?? throw AppException.NotFound("advance.not_found", "Anticipo no encontrado.");
        // Unlike receipts and quotes, the advance design is looked up with a null branch.
        if (await designs.TryPrintAsync("anticipo-tiquete", advanceId, null, a.Number, ct) is { } advDesign)
            return advDesign with { OpenDrawer = a.Method == PaymentMethod.Cash };
        var business = await reference.BusinessAsync(ct);

        var lines = Header(business);
        // Any party that is neither customer nor employee is labeled as a supplier advance.
        lines.Add(new PrintLine(PrintLineKind.Text,
            a.Party switch { AdvanceParty.Customer => "ANTICIPO DE CLIENTE",
                AdvanceParty.Employee => "ANTICIPO A EMPLEADO", _ => "ANTICIPO A PROVEEDOR" },
            Align: PrintAlign.Center, Bold: true));
        lines.Add(new PrintLine(PrintLineKind.Text, "No. " + a.Number, Align: PrintAlign.Center, Bold: true));
        lines.Add(new PrintLine(PrintLineKind.Columns, Local(a.OccurredUtc, business.TimeZoneId), Right: a.UserName));
        lines.Add(new PrintLine(PrintLineKind.Columns, a.PartyName, Right: a.PartyDocument ?? ""));
        lines.Add(new PrintLine(PrintLineKind.Separator));
        lines.Add(new PrintLine(PrintLineKind.Columns, "VALOR", PrintAlign.Left, true, true, Money(a.Amount)));
        // The method line repeats Amount, because advances record no tendered amount or change.
        lines.Add(new PrintLine(PrintLineKind.Columns, a.MethodName, Right: Money(a.Amount)));
        if (a.Reference is not null)
            lines.Add(new PrintLine(PrintLineKind.Columns, "  Referencia", Right: a.Reference));
        if (a.Note is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, "Nota: " + a.Note));

        // The running advance balance is computed for the same party type and id at print time, so
        // a reprint shows the current balance rather than the one at issue.
        lines.Add(new PrintLine(PrintLineKind.Columns, "Saldo de anticipos",
            Right: Money(await AdvanceService.BalanceAsync(data, a.Party, a.PartyId, ct))));
        // An advance paid to an employee or supplier carries a signature line.
        if (a.Party != AdvanceParty.Customer)
        {
            lines.Add(new PrintLine(PrintLineKind.Feed));
            lines.Add(new PrintLine(PrintLineKind.Text, "Recibí: ____________________", Align: PrintAlign.Center));
            // The name under the signature includes the party's document only when one is stored.
            lines.Add(new PrintLine(PrintLineKind.Text, a.PartyDocument is null
                ? a.PartyName : $"{a.PartyName} · {a.PartyDocument}", Align: PrintAlign.Center));
        }
        lines.Add(new PrintLine(PrintLineKind.Barcode, a.Number, Align: PrintAlign.Center));
        Footer(lines);
        return new PrintDocumentDto(a.Number, lines, OpenDrawer: a.Method == PaymentMethod.Cash);
    }

    public async Task<PrintDocumentDto> QuoteAsync(Guid quoteId, CancellationToken ct = default)
    {
        var q = await data.FirstOrDefaultAsync(data.Query<Quote>().Where(x => x.Id == quoteId), ct)
            ?? throw AppException.NotFound("quote.not_found", "Cotización no encontrada.");
        // Quotes and orders share one design key and the quote's branch; the design needs no
        // drawer rule.
        if (await designs.TryPrintAsync("cotizacion-tiquete", quoteId, q.BranchId, q.Number, ct) is { } quoteDesign)
            return quoteDesign;
        var business = await reference.BusinessAsync(ct);
        var lines = Header(business);
        // Only QuoteKind.Quote is titled COTIZACIÓN; every other kind prints as PEDIDO.
        lines.Add(new PrintLine(PrintLineKind.Text, q.Kind == QuoteKind.Quote ? "COTIZACIÓN" : "PEDIDO",
            Align: PrintAlign.Center, Bold: true));
        lines.Add(new PrintLine(PrintLineKind.Text, "No. " + q.Number, Align: PrintAlign.Center, Bold: true));
        lines.Add(new PrintLine(PrintLineKind.Columns, Local(q.CreatedUtc, business.TimeZoneId), Right: q.UserName));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Cliente: " + q.CustomerName, Right: q.CustomerDocument));
        // The validity date prints date-only and only when set.
        if (q.ValidUntil is { } until)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Válida hasta", Right: until.ToString("dd/MM/yyyy")));
        AddDocumentLines(lines, q.Lines);
        lines.Add(new PrintLine(PrintLineKind.Columns, "TOTAL", PrintAlign.Left, true, true, Money(q.Total)));
        if (q.Notes is not null)
        {
            lines.Add(new PrintLine(PrintLineKind.Separator));
            lines.Add(new PrintLine(PrintLineKind.Text, q.Notes));
        }
        // The closing note states that the listed prices already include taxes.
        lines.Add(new PrintLine(PrintLineKind.Text, "Precios con impuestos incluidos.", Align: PrintAlign.Center));
        lines.Add(new PrintLine(PrintLineKind.Barcode, q.Number, Align: PrintAlign.Center));
        Footer(lines);
        return new PrintDocumentDto(q.Number, lines);
    }

    public async Task<PrintDocumentDto> LayawayAsync(Guid layawayId, CancellationToken ct = default)
    {
        var l = await data.FirstOrDefaultAsync(data.Query<Layaway>().Where(x => x.Id == layawayId), ct)
            ?? throw AppException.NotFound("layaway.not_found", "Apartado no encontrado.");
        // As with advances, the layaway design is looked up with a null branch.
        if (await designs.TryPrintAsync("apartado-tiquete", layawayId, null, l.Number, ct) is
            { } layawayDesign)
            return layawayDesign;
        var business = await reference.BusinessAsync(ct);

        var lines = Header(business);
        lines.Add(new PrintLine(PrintLineKind.Text, "APARTADO", Align: PrintAlign.Center, Bold: true));
        lines.Add(new PrintLine(PrintLineKind.Text, "No. " + l.Number, Align: PrintAlign.Center, Bold: true));
        // The creation time has no right column; layaways print no user name.
        lines.Add(new PrintLine(PrintLineKind.Columns, Local(l.CreatedUtc, business.TimeZoneId)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Cliente: " + l.CustomerName, Right: l.CustomerDocument));
        if (l.DueOn is { } due)
            lines.Add(new PrintLine(PrintLineKind.Columns, "Recoger antes de", Right: due.ToString("dd/MM/yyyy")));
        AddDocumentLines(lines, l.Lines);
        // TOTAL, Abonado and SALDO are read from the layaway as stored, not recomputed from the
        // lines.
        lines.Add(new PrintLine(PrintLineKind.Columns, "TOTAL", Bold: true, Right: Money(l.Total)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "Abonado", Right: Money(l.Paid)));
        lines.Add(new PrintLine(PrintLineKind.Columns, "SALDO", PrintAlign.Left, true, true, Money(l.Balance)));
        lines.Add(new PrintLine(PrintLineKind.Text, "La mercancía queda apartada a su nombre.", Align: PrintAlign.Center));
        lines.Add(new PrintLine(PrintLineKind.Barcode, l.Number, Align: PrintAlign.Center));
        Footer(lines);
        return new PrintDocumentDto(l.Number, lines);
    }

    /// <summary>
    /// Item lines are sorted by LineNo regardless of the order stored, and the block is wrapped in
    /// separators.
    /// </summary>
    private static void AddDocumentLines(List<PrintLine> lines, IEnumerable<DocumentLine> items)
    {
        lines.Add(new PrintLine(PrintLineKind.Separator));
        foreach (var it in items.OrderBy(i => i.LineNo))
        {
            lines.Add(new PrintLine(PrintLineKind.Text, it.ProductName));
            // The right column is the gross amount before discounts; any discount follows on its
            // own line.
            lines.Add(new PrintLine(PrintLineKind.Columns, $"  {Qty(it.Quantity)} {it.Unit} x {Money(it.UnitPrice)}", Right: Money(it.Gross)));
            // A line discount and that line's share of a document-wide discount print as one
            // figure: 500 plus 250 prints "-" followed by 750, and zero prints nothing.
            var discount = it.LineDiscount + it.TotalDiscountShare;
            if (discount != 0)
                lines.Add(new PrintLine(PrintLineKind.Columns, "  Descuento", Right: "-" + Money(discount)));
        }
        lines.Add(new PrintLine(PrintLineKind.Separator));
    }

    // ─── Pie fiscal ──────────

    private static string ElectronicTitle(EDocKind kind)
        => SaleFiscalInfoReader.ElectronicTitle(kind);

    /// <summary>
    /// Footer lines of a fiscal document: for an electronic one its resolution, security
    /// code and QR; otherwise its fiscal number, control number and QR.
    /// </summary>
    private static List<PrintLine> ElectronicFooter(SaleFiscalInfo info)
    {
        // Electronic documents take the early-return branch; everything after it handles the
        // non-electronic fiscal document.
        var lines = new List<PrintLine>();
        if (info.IsElectronic)
        {
            if (info.Resolution is not null)
                lines.Add(new PrintLine(PrintLineKind.Text, info.Resolution, Align: PrintAlign.Center));
            // In the electronic branch the test banner sits above the code and QR; in the other
            // branch it comes after them.
            if (info.TestEnvironment)
                lines.Add(new PrintLine(PrintLineKind.Text, "AMBIENTE DE PRUEBAS - SIN VALIDEZ FISCAL",
                    Align: PrintAlign.Center, Bold: true));
            // The code and its QR go together; without a code the status note explains why.
            if (info.Code is { } code)
            {
                // The label text comes from the fiscal info, so each document kind names its own
                // code.
                lines.Add(new PrintLine(PrintLineKind.Text, info.CodeLabel + ":", Align: PrintAlign.Center, Bold: true));
                lines.Add(new PrintLine(PrintLineKind.Text, code, Align: PrintAlign.Center));
                // When no QR payload is supplied, the code itself is encoded in the QR.
                lines.Add(new PrintLine(PrintLineKind.QrCode, info.Qr ?? code, Align: PrintAlign.Center));
            }
            else if (info.StatusNote is not null)
                lines.Add(new PrintLine(PrintLineKind.Text, info.StatusNote, Align: PrintAlign.Center));
            if (info.Software is not null)
                lines.Add(new PrintLine(PrintLineKind.Text, info.Software, Align: PrintAlign.Center));
            if (info.Provider is not null)
                lines.Add(new PrintLine(PrintLineKind.Text, info.Provider, Align: PrintAlign.Center));
            return lines;
        }

        // Non-electronic order: fiscal number, control number, QR, status note, test banner, then
        // the printer note, each only when present.
        if (info.FiscalNumberLine is not null)
            lines.Add(new PrintLine(PrintLineKind.Text,
                info.FiscalNumberLine, Align: PrintAlign.Center, Bold: true));
        if (info.ControlNumber is { } control)
            lines.Add(new PrintLine(PrintLineKind.Text, "N.º de control " + control, Align: PrintAlign.Center, Bold: true));
        if (info.Qr is not null)
            lines.Add(new PrintLine(PrintLineKind.QrCode, info.Qr, Align: PrintAlign.Center));
        if (info.StatusNote is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, info.StatusNote, Align: PrintAlign.Center));
        if (info.TestEnvironment)
            lines.Add(new PrintLine(PrintLineKind.Text, "AMBIENTE DE PRUEBAS - SIN VALIDEZ FISCAL",
                Align: PrintAlign.Center, Bold: true));

        if (info.PrinterNote is not null)
            lines.Add(new PrintLine(PrintLineKind.Text, info.PrinterNote, Align: PrintAlign.Center));
        return lines;
    }
}
