using System.Globalization;
using Microsoft.Extensions.Options;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryService
{
    // ---- Compras ----

    /// <summary>Compra simple: se traduce a la compra completa con los valores por defecto.</summary>
    public Task<PurchaseDto> RegisterPurchaseAsync(Actor actor, PurchaseRequest request, CancellationToken ct = default) =>
        RegisterPurchaseAsync(actor, new FullPurchaseRequest(
            null,
            request.SupplierName,
            request.SupplierTaxId,
            request.InvoiceReference,
            request.Notes,
            null,
            null,
            request.Lines.Select(l => new FullPurchaseLineInput(
                l.ProductId, l.Quantity, l.UnitCost,
                null, null, null,
                0m, null, null,
                0m, 0m, 0m, null)).ToList(),
            false,
            null, 0m,
            null, null,
            false,
            null, null,
            null,
            false, false,
            null,
            null, null,
            null),
        ct);

    /// <summary>Registers a purchase entry: composes it, stocks each line at its net cost, books what goes on
    /// account and what the supplier's advances pay, and returns the saved entry.</summary>
    public async Task<PurchaseDto> RegisterPurchaseAsync(Actor actor, FullPurchaseRequest request, CancellationToken ct = default)
    {
        actor.Require("purchases.receive");
        // An empty purchase is refused before any number is drawn or any lock is taken.
        if (request.Lines.Count == 0)
        {
            throw new AppException(AppErrorKind.Validation, "purchase.empty", "Agregue al menos un producto.");
        }

        var id = await tx.RunAsync(async () =>
        {
            // The number is drawn inside the run, so the movements, account entries and advance
            // applications all carry it.
            var number = await numbers.NextAsync(SeriesKind.PurchaseEntry, ct);

            // The whole purchase is composed BEFORE any composition is written: discounts are declared % or
            // amount, charges split equally or proportionally.
            var composed = await ComposePurchaseAsync(actor, request, number, ct);
            var purchase = composed.Entry;

            // An invoice number repeated for the same supplier warns BEFORE anything is
            // written. The detailed message names the earlier purchase. The supplier lock closes the
            // concurrency.
            if (purchase.SupplierId is { } supplierId && !string.IsNullOrWhiteSpace(purchase.InvoiceReference))
            {
                // The supplier lock is taken before the duplicate query, so two registrations of
                // one invoice for the same supplier run one after the other and the second one
                // finds the first. The check is skipped when there is no supplier or the invoice
                // reference is blank.
                await data.LockIdAsync<Supplier>(supplierId, ct);
                var invoice = purchase.InvoiceReference;
                var duplicate = await data.FirstOrDefaultAsync(data.Query<PurchaseEntry>()
                    .Where(p => p.SupplierId == supplierId && p.InvoiceReference == invoice)
                    .Select(p => p.Number), ct);
                if (duplicate is not null)
                {
                    throw AppException.Conflict("purchase.invoice_repeated",
                        $"La factura {invoice} de {purchase.SupplierName} ya se registró en la compra {duplicate}. " +
                        "Si llegó más mercancía, corrija esa compra.");
                }
            }

            // Sorted by LineNo so that position i lines up with request line i.
            var lines = purchase.Lines.OrderBy(l => l.LineNo).ToList();
            // The loop walks three lists by the same index: request.Lines, composed.Products and
            // the entry's lines sorted by LineNo. They must stay in request order, or a line would
            // stock, tax and price the wrong product.
            for (var i = 0; i < request.Lines.Count; i++)
            {
                var line = request.Lines[i];
                var product = composed.Products[i];
                // Purchase taxes are charged per PURCHASED unit; the product keeps them per bin unit,
                // since stock totals are expressed in bins.
                RecordPurchaseTaxes(product, line, lines[i].Factor);
                // The composed entry is expected to have a warehouse here. Stock goes in at the
                // line's net unit cost and in the line's quantity.
                await RecordAsync(product, purchase.WarehouseId!.Value, MovementType.Purchase, lines[i].Quantity,
                    lines[i].NetUnitCost, number, purchase.Id, purchase.SupplierName, actor.UserId, ct,
                    new StockOptions(LotNumber: line.LotNumber, ExpiresOn: line.ExpiresOn,
                        Serials: line.Serials));

                // The purchase receives TO THE ORDER it settles.
                composed.Order?.Receive(product.Id, lines[i].Quantity);

                // The entry can carry the new sale prices: they are settled here instead of in a second
                // trip through the catalog.
                foreach (var p in line.Prices ?? [])
                {
                    await SetSalePriceAsync(product, p, ct);
                }
            }

            // Only a positive on-account amount books a supplier invoice, and it expects the entry
            // to have a supplier.
            if (purchase.OnAccount > 0m)
            {
                data.Add(new SupplierAccountEntry(purchase.SupplierId!.Value, clock.UtcNow,
                    SupplierEntryKind.Invoice, purchase.OnAccount, number, purchase.Id,
                    purchase.InvoiceReference, purchase.DueOn, actor.UserId));
            }

            // The purchase pays from what the supplier owes it. Inside the same transaction:
            // the advance discount and the purchase are one act, or neither is.
            if (purchase.PaidWithAdvances > 0m)
            {
                await PayWithAdvancesAsync(actor, purchase, purchase.PaidWithAdvances, number, ct);
            }

            // Recording the purchase clears the held one it came from.
            if (request.HeldId is { } heldId
                && await data.FirstOrDefaultAsync(data.Query<HeldDocument>()
                    .Where(h => h.Id == heldId), ct) is { } held)
            {
                // A held id that no longer matches a row is ignored. The removal is part of the
                // same save.
                data.Remove(held);
            }

            // The audit line is written only when some line carries at least one price.
            if (request.Lines.Any(l => l.Prices is { Count: > 0 }))
            {
                audit.Add(new AuditEntry(clock.UtcNow, "inventory.adjusted", actor.UserId,
                    terminal: actor.Terminal ?? "", details: $"{number}: precios de venta actualizados desde la compra"));
            }

            // The entry is added before the withholding vouchers are synced, and everything is
            // written by the single save that follows.
            data.Add(purchase);
            // The supplier wrote the withholding numbers: each kind registers its own voucher numbering and
            // the movement points at its voucher.
            await SyncWithholdingVouchersAsync(purchase, actor.UserId, ct);
            await uow.SaveChangesAsync(ct);
            return purchase.Id;
        }, ct);

        // The saved entry is read back after the run finishes, without the site check.
        return await GetPurchaseAsync(id, ct);
    }

    /// <summary>The purchase-entry tax lines per BIN unit: a supplier prices per purchased unit, the product
    /// keeps the bin.</summary>
    internal static void RecordPurchaseTaxes(Product product, FullPurchaseLineInput line, decimal factor) =>
        product.RecordPurchaseTaxes(
            liquorPerUnit: line.LiquorTaxPerUnit / factor,
            sugaryDrinkPerUnit: line.SugaryDrinkTaxPerUnit / factor,
            ultraProcessedPercent: line.UltraProcessedTaxPercent);

    /// <summary>The presentations of a purchase, looked up by EXACT id and checked
    /// against the line's product — a name match across every product would bind a line to
    /// another product's presentation.</summary>
    internal async Task<IReadOnlyList<ProductPresentation?>> PurchasePresentationsAsync(
        IReadOnlyList<Guid> productIds, IReadOnlyList<Guid?> presentationIds, CancellationToken ct)
    {
        // Duplicate ids are queried once, and when no line has a presentation there is no query at
        // all.
        var ids = presentationIds.OfType<Guid>().Distinct().ToList();
        var found = ids.Count == 0 ? new Dictionary<Guid, ProductPresentation>()
            : (await data.ListAsync(data.Query<ProductPresentation>().Where(p => ids.Contains(p.Id)), ct))
                .ToDictionary(p => p.Id);
        // The result has one slot per requested presentation id, in the same order, and a null id
        // gives a null slot. productIds must line up with presentationIds by index.
        return presentationIds.Select((id, i) =>
        {
            if (id is not { } guid)
            {
                return null;
            }

            // An id that no longer exists, or that belongs to another product, fails the whole
            // purchase.
            if (!found.TryGetValue(guid, out var presentation) || presentation.ProductId != productIds[i])
            {
                throw new AppException(AppErrorKind.Validation, "purchase.presentation",
                    "La presentación ya no existe en el producto: elíjala de nuevo.");
            }

            return presentation;
        }).ToList();
    }

    /// <summary>Spends the supplier's advances on a purchase entry: one application record per
    /// advance taken, capped at the balance.</summary>
    private async Task PayWithAdvancesAsync(Actor actor, PurchaseEntry purchase, decimal amount, string number,
        CancellationToken ct)
    {
        var supplierId = purchase.SupplierId!.Value;
        // The lock comes before the balance is read, so two purchases cannot both spend the same
        // advance balance.
        await AdvanceService.LockPartyAsync(data, AdvanceParty.Supplier, supplierId, ct);
        var balance = await AdvanceService.BalanceAsync(data, AdvanceParty.Supplier, supplierId, ct);
        if (balance <= 0m)
        {
            throw AppException.Conflict("purchase.no_advance",
                "Este proveedor no tiene anticipos pendientes. Elija otro medio de pago o regístrela a crédito.");
        }

        var now = clock.UtcNow;
        // Only what the balance covers is taken. For example, a purchase asking 500 against a
        // balance of 300 takes 300.
        var taken = await AdvanceService.TakeAsync(data, AdvanceParty.Supplier, supplierId, Math.Min(balance, amount), ct);
        foreach (var (advance, applied) in taken)
        {
            // Each application is built before its account entry, because that entry points at
            // application.Id.
            var application = new AdvanceApplication(advance, now, applied, AdvanceUse.SupplierAccount, purchase.Id, number,
                actor.UserId);
            data.Add(application);
            data.Add(new SupplierAccountEntry(supplierId, now, SupplierEntryKind.Payment, applied, advance.Number,
                application.Id, null, null, actor.UserId));
        }
    }

    /// <summary>Decimal-safe per-unit cost: 220 / 10 = 22 exact, never 22.000000000000004.</summary>
    private static decimal PerUnit(decimal cost, decimal factor) =>
        factor == 1m ? cost : Math.Round(cost / factor, 4, MidpointRounding.AwayFromZero);

    /// <summary>Sets one product's sale price — the product's own price, or the named list's row
    /// A null id targets the product price; a list row is created on
    /// first sight.</summary>
    private async Task SetSalePriceAsync(Product product, PriceUpdateInput p, CancellationToken ct)
    {
        // A null list id sets the product's own price.
        if (p.ListId is not { } listId)
        {
            product.SetPrice(p.Price);
            return;
        }

        var row = await data.FirstOrDefaultAsync(data.Query<ProductPrice>()
            .Where(x => x.PriceListId == listId && x.ProductId == product.Id), ct);
        // The first price for this list and product adds the row, and later prices overwrite it.
        if (row is null)
        {
            data.Add(new ProductPrice(listId, product.Id, p.Price));
        }
        else
        {
            row.SetPrice(p.Price);
        }
    }

    /// <summary>The entry's number as it WILL be on save — the same series the
    /// save allocates next — so held rows and advance applications carry it before the commit.</summary>
    public async Task<string> PeekPurchaseNumberAsync(CancellationToken ct = default)
    {
        var series = await data.FirstOrDefaultAsync(data.Query<DocumentSeries>()
            .Where(s => s.Kind == SeriesKind.PurchaseEntry), ct);
        // This only reads the series and reserves nothing. With no purchase series it returns an
        // empty string.
        return series is null ? "" : series.Format(series.NextNumber);
    }

    /// <summary>The purchase entries in a period, limited to the actor's
    /// sites.</summary>
    public async Task<IReadOnlyList<PurchaseDto>> GetPurchasesAsync(Actor actor, int take,
        CancellationToken ct = default, DateOnly? from = null, DateOnly? to = null, string? search = null)
    {
        var site = await sites.ForAsync(actor, ct);
        // The site filter comes first, so the period and text filters only narrow it further.
        var entries = site.Of(data.Query<PurchaseEntry>());
        // The invoice period screen, on the document's business day.
        var (fromUtc, toUtc) = await DocumentPeriod.UtcAsync(clock, reference, from, to, ct);
        // The start of the period is inclusive and the end is exclusive.
        if (fromUtc is { } f)
        {
            entries = entries.Where(p => p.OccurredUtc >= f);
        }

        if (toUtc is { } t)
        {
            entries = entries.Where(p => p.OccurredUtc < t);
        }

        // Find the bought invoice by its printed number, the supplier NAME or its NIT.
        if (!string.IsNullOrWhiteSpace(search))
        {
            var text = search.Trim();
            var upper = text.ToUpperInvariant();
            entries = await PurchaseTextAsync(entries, text, upper, ct);
        }

        var list = await data.ListAsync(entries.OrderByDescending(p => p.OccurredUtc)
            .Take(DocumentPeriod.Take(take, 300)), ct);
        // The list carries who entered each purchase and which invoices were annulled since
        // — whole lookups, never one per entry.
        var users = await UserNamesAsync(ct);
        var ids = list.Select(e => e.Id).ToList();
        // The lookup is limited to the ids on this page. A purchase counts as annulled once it has
        // a total return.
        var annulled = new HashSet<Guid>(await data.ListAsync(
            data.Query<PurchaseReturn>()
                .Where(r => r.Kind == PurchaseReturnKind.Annulment && r.PurchaseEntryId != null
                    && ids.Contains(r.PurchaseEntryId!.Value))
                .Select(r => r.PurchaseEntryId!.Value), ct));
        var warehouses = await WarehouseNamesAsync(ct);
        return list.Select(e => ToDto(e, users, warehouses) with { Annulled = annulled.Contains(e.Id) }).ToList();
    }

    /// <summary>Purchase-finder search: number, invoice or supplier name by contains,
    /// supplier tax id by prefix, or the purchase date.</summary>
    public async Task<IReadOnlyList<PurchaseDto>> SearchPurchasesAsync(Actor actor, string? text, Guid? supplierId,
        int take, CancellationToken ct = default)
    {
        // The annulled purchases answer nowhere in this finder.
        var annulled = data.Query<PurchaseReturn>()
            .Where(r => r.Kind == PurchaseReturnKind.Annulment && r.PurchaseEntryId != null)
            .Select(r => r.PurchaseEntryId!.Value);
        var site = await sites.ForAsync(actor, ct);
        // Annulled purchases are left out through a subquery in the same database query.
        var query = site.Of(data.Query<PurchaseEntry>())
            .Where(p => !annulled.Contains(p.Id));
        if (supplierId is { } sid)
        {
            query = query.Where(p => p.SupplierId == sid);
        }

        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            // A date: the day the purchase went in, widened half a day either side of UTC so a purchase
            // entered late at night is still found; a printed invoice date, when there is one, must match.
            if (DateOnly.TryParseExact(t, ["d/M/yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "d-M-yyyy"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                // The window runs from 12:00 UTC on the day before to 12:00 UTC on the day after,
                // which is 48 hours. An entry with no printed invoice date passes on the window
                // alone.
                var dayFrom = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc).AddHours(-12);
                var dayTo = day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc).AddHours(36);
                query = query.Where(p => p.OccurredUtc >= dayFrom && p.OccurredUtc < dayTo
                    && (p.InvoiceDate == day || p.InvoiceDate == null));
            }
            else
            {
                var upper = t.ToUpperInvariant();
                query = await PurchaseTextAsync(query, t, upper, ct);
            }
        }

        var entries = await data.ListAsync(query.OrderByDescending(p => p.OccurredUtc)
            .Take(Math.Clamp(take, 1, 50)), ct);
        var users = await UserNamesAsync(ct);
        var warehouses = await WarehouseNamesAsync(ct);
        return entries.Select(e => ToDto(e, users, warehouses)).ToList();
    }

    /// <summary>
    /// Purchase text search: the purchase number, the supplier NAME or the invoice
    /// reference by contains, the supplier's tax id by prefix. When the text has a search key that does not
    /// hang on letter case, the entry's search key holds the match instead.
    /// </summary>
    private async Task<IQueryable<PurchaseEntry>> PurchaseTextAsync(IQueryable<PurchaseEntry> q, string t,
        string upper, CancellationToken ct)
    {
        var key = await data.SearchKeyAsync(t, ct);
        // The search key is used only when the text has a key and its uppercase form gives the
        // same key, so the key does not depend on letter case. It covers the four fields below (the
        // raw columns keep the database's case- and accent-sensitive collation).
        if (key is not null && (upper == t || await data.SearchKeyAsync(upper, ct) == key))
        {
            return q.Where(p => p.SearchKey.Contains(key));
        }

        // The number is matched on the uppercased text, while name and invoice are matched on the
        // text as typed. The tax id must match from its start.
        return q.Where(p => p.Number.Contains(upper)
            || p.SupplierName.Contains(t)
            || (p.InvoiceReference != null && p.InvoiceReference.Contains(t))
            || (p.SupplierTaxId != null && p.SupplierTaxId.StartsWith(t)));
    }

    /// <summary>One purchase entry, with who entered it and its warehouse, once the actor's sites allow it.</summary>
    public async Task<PurchaseDto> GetPurchaseAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        var dto = await GetPurchaseAsync(id, ct);
        await RequirePurchaseSiteAsync(actor, id, ct);
        return dto;
    }

    internal async Task RequirePurchaseSiteAsync(Actor actor, Guid purchaseId, CancellationToken ct)
    {
        // An actor who sees every site skips the purchase lookup.
        if ((await sites.ForAsync(actor, ct)).IsAll)
        {
            return;
        }

        var warehouse = await data.FirstOrDefaultAsync(data.Query<PurchaseEntry>()
            .Where(p => p.Id == purchaseId).Select(p => p.WarehouseId), ct);
        // A purchase with a warehouse needs access to that warehouse, and one without needs the
        // whole business.
        if (warehouse is { } whole)
        {
            await sites.RequireWarehouseAsync(actor, whole, ct);
        }
        else
        {
            await sites.RequireWholeBusinessAsync(actor, "Una compra sin bodega", ct);
        }
    }
    public async Task<PurchaseDto> GetPurchaseAsync(Guid id, CancellationToken ct = default)
    {
        var purchase = await data.FirstOrDefaultAsync(data.Query<PurchaseEntry>()
            .Where(p => p.Id == id), ct)
            ?? throw AppException.NotFound("purchase.not_found", "Entrada no encontrada.");
        var users = await UserNamesAsync(ct);
        var warehouses = await WarehouseNamesAsync(ct);
        return ToDto(purchase, users, warehouses);
    }
}
