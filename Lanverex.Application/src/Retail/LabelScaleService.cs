using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Scales;
using System.Security.Cryptography;
using System.Text;

namespace Lanverex.Application.Retail;

/// <summary>
/// Balanzas etiquetadoras: los precios por PLU de los productos que se les mandan y los tiquetes
/// de pesaje que ellas mandan para terminar en una venta.
/// </summary>
public sealed class LabelScaleService
{
    private readonly IDataStore _data;
    private readonly IUnitOfWork _uow;
    private readonly IClock _clock;
    private readonly IAuditLog _audit;
    private readonly ReferenceData _reference;
    private readonly CatalogService _catalog;
    private readonly ILabelScaleGateway _gateway;

    /// <summary>Productos por bloque de envío (y tope de tiquetes por consulta).</summary>
    private const int BatchSize = 200;

    public LabelScaleService(IDataStore data, IUnitOfWork uow, IClock clock, IAuditLog audit,
        ReferenceData reference, CatalogService catalog, ILabelScaleGateway gateway)
    {
        _data = data; _uow = uow; _clock = clock; _audit = audit; _reference = reference; _catalog = catalog; _gateway = gateway;
    }

    // ---------- configuración ----------

    public async Task<IReadOnlyList<LabelScaleDto>> GetScalesAsync(CancellationToken ct = default)
    {
        var scales = await _data.ListAsync(_data.Query<LabelScale>().Where(s => s.DeletedUtc == null)
            .OrderBy(s => s.Name), ct);
        var result = new List<LabelScaleDto>();
        foreach (var s in scales)
        {
            // Pending counts are computed only for scales that receive products. Each count loads
            // and prices every product with a PLU.
            var (pending, rejected) = s.SendProducts ? await CountPendingAsync(s, ct) : (0, 0);
            result.Add(ToDto(s, pending, rejected));
        }
        return result;
    }

    public async Task<LabelScaleDto> SaveScaleAsync(Actor actor, Guid? id, SaveLabelScaleRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        LabelScale scale;
        if (id is { } scaleId)
        {
            scale = await RequireAsync(scaleId, ct);
            scale.Update(r.Name, r.Ip, r.SendPort, r.ReceivePort, r.PcIp, r.SendProducts, r.ReceiveTickets, r.IsActive, r.Brand);
        }
        else
        {
            scale = new LabelScale(r.Name, r.Ip, r.SendPort, r.ReceivePort, r.PcIp, r.SendProducts, r.ReceiveTickets, r.IsActive, r.Brand);
            _data.Add(scale);
        }
        // This runs before the save, so a conflict throws and leaves both the new scale and the
        // edits unsaved. Deleted scales do not hold their IP.
        if (await _data.AnyAsync(_data.Query<LabelScale>()
            .Where(s => s.Id != scale.Id && s.Ip == scale.Ip && s.DeletedUtc == null), ct))
            throw AppException.Conflict("scale.ip_taken", $"Ya hay otra balanza con la IP {scale.Ip}.");

        _audit.Add(new AuditEntry(_clock.UtcNow, "settings.label_scale", actor.UserId, null, actor.Terminal,
            $"{scale.Name} ({scale.Ip})"));
        await _uow.SaveChangesAsync(ct);
        // The gateway is notified only after the save succeeds, never after a conflict or a failed
        // save.
        _gateway.ConfigurationChanged();
        var (pending, rejected) = scale.SendProducts ? await CountPendingAsync(scale, ct) : (0, 0);
        return ToDto(scale, pending, rejected);
    }

    /// <summary>
    /// Prueba la balanza con los datos del formulario, sin guardar nada: así se prueba la
    /// configuración <b>antes de guardarla</b>.
    /// </summary>
    public async Task<LabelScaleActionResult> TestAsync(Actor actor, SaveLabelScaleRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        // The probe is never added to the store. Sending, receiving and active are forced on so
        // the gateway tests everything. A blank name falls back to "Prueba".
        var probe = new LabelScale(string.IsNullOrWhiteSpace(r.Name) ? "Prueba" : r.Name,
            r.Ip, r.SendPort, r.ReceivePort, r.PcIp, true, true, true, r.Brand);
        var (ok, message) = await _gateway.ProbeAsync(probe, ct);
        var details = new List<string> { message };
        if (probe.IsSat)
        {
            var business = await _reference.BusinessAsync(ct);
            var (sent, labels) = _gateway.DescribeLabels(business.ScalePrefixFrom, business.ScalePluDigits, business.ScaleValueIsPrice);
            details.Add(sent
                ? $"Código de las etiquetas: {labels} En la caja se escanea la etiqueta de cada producto."
                : labels);
            // For SAT scales, success also requires that the label format was sent.
            return new LabelScaleActionResult(ok && sent, ok ? "La balanza responde." : "La balanza no responde.", details);
        }
        else
        {
            // Se busca la balanza ya guardada con esa IP para mostrar cómo va su recepción.
            var saved = await _data.FirstOrDefaultAsync(_data.Query<LabelScale>()
                .Where(s => s.Ip == probe.Ip && s.DeletedUtc == null), ct);
            // The IP is unique among non-deleted scales, so at most one match is found.
            var status = saved is null ? null : _gateway.StatusOf(saved.Id);
            if (status is not null)
            {
                details.Add(status.Reception switch
                {
                    "escuchando" or "recibiendo" => $"Recepción de tiquetes: lista en el puerto {saved!.ReceivePort} de este servidor.",
                    "error" => $"Recepción de tiquetes con problemas: {status.Message}",
                    _ => "Recepción de tiquetes detenida."
                });
                if (status.LastTicketUtc is { } last)
                {
                    var business = await _reference.BusinessAsync(ct);
                    details.Add($"Último tiquete recibido: {_clock.ToLocal(last, business.TimeZoneId):dd/MM/yyyy HH:mm}.");
                }
            }
            else if (ok)
                details.Add($"Recuerde configurar en la balanza la IP de este servidor y el puerto {probe.ReceivePort} para recibir los tiquetes.");
        }
        return new LabelScaleActionResult(ok, ok ? "La balanza responde." : "La balanza no responde.", details);
    }

    public async Task<FreePriceTaxDto> GetFreePriceTaxAsync(CancellationToken ct = default)
    {
        var p = await ScaleFreePrice.EnsureProductAsync(_data, ct);
        // EnsureProductAsync may have just created the product, so it is saved even on a read.
        await _uow.SaveChangesAsync(ct); // por si recién se creó
        return new FreePriceTaxDto(p.TaxRateId, p.Name);
    }

    /// <summary>
    /// Cambia el impuesto (y el nombre) del producto con que se contabilizan las ventas de
    /// precio libre de la balanza.
    /// </summary>
    public async Task<FreePriceTaxDto> SetFreePriceTaxAsync(Actor actor, FreePriceTaxDto r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        if (!await _data.AnyAsync(_data.Query<TaxRate>().Where(t => t.Id == r.TaxRateId), ct))
            throw AppException.NotFound("tax.not_found", "Ese impuesto no existe.");
        var p = await ScaleFreePrice.EnsureProductAsync(_data, ct);
        p.Update(p.Code, string.IsNullOrWhiteSpace(r.Name) ? p.Name : r.Name, p.CategoryId, p.Unit, p.SaleMode,
            r.TaxRateId, p.Price, p.TrackStock, true, p.IsQuickAccess);
        _audit.Add(new AuditEntry(_clock.UtcNow, "settings.label_scale", actor.UserId, null, actor.Terminal,
            $"Ventas de precio libre de la balanza: {p.Name}"));
        await _uow.SaveChangesAsync(ct);
        return new FreePriceTaxDto(p.TaxRateId, p.Name);
    }

    // ---------- productos y precios ----------

    /// <summary>
    /// Manda a la balanza los precios de los productos con PLU. Por defecto solo los que
    /// cambiaron desde el último envío; <paramref name="all"/> los manda otra vez todos.
    /// </summary>
    public async Task<LabelScaleActionResult> SyncProductsAsync(Guid scaleId, bool all, CancellationToken ct = default)
    {
        var scale = await RequireAsync(scaleId, ct);
        if (!scale.IsActive || !scale.SendProducts)
            return new LabelScaleActionResult(true, $"{scale.Name} no recibe productos.", null);

        var (items, syncs, options) = await CandidatesAsync(scale, ct);
        var pending = items.Where(i => all || NeedsSend(syncs.GetValueOrDefault(i.Item1.ProductId), i.Item2)).ToList();
        if (pending.Count == 0)
            return new LabelScaleActionResult(true, $"{scale.Name} ya tiene los precios al día.", null);

        int sent = 0, rejected = 0;
        string? failure = null;
        // Se manda en bloques; si un bloque falla se deja de enviar, y lo que sí llegó queda marcado.
        foreach (var batch in pending.Chunk(BatchSize))
        {
            var outcome = await _gateway.SendAsync(scale, batch.Select(b => b.Item1).ToList(), options, ct);
            // Rejections are recorded before Ok is checked, so a batch that fails still keeps its
            // rejections. Its sent products are not marked, and later batches are not attempted.
            foreach (var (productId, reason) in outcome.Rejected)
            {
                // First throws if the gateway reports a product id that is not in this batch.
                var item = batch.First(b => b.Item1.ProductId == productId);
                SyncFor(scale.Id, productId, syncs).MarkRejected(item.Item2, reason);
                rejected++;
            }
            if (!outcome.Ok)
            {
                failure = outcome.Message;
                break;
            }
            foreach (var productId in outcome.Sent)
            {
                var item = batch.First(b => b.Item1.ProductId == productId);
                SyncFor(scale.Id, productId, syncs).MarkSent(item.Item2, _clock.UtcNow);
                sent++;
            }
        }
        // There is only one save, after the loop. If the gateway throws partway through, no marks
        // from earlier batches are persisted.
        await _uow.SaveChangesAsync(ct);

        string[]? details = rejected > 0
            ? new[] { $"{rejected} producto(s) no se pudieron enviar: revise su PLU, su tecla o su precio." }
            : null;
        return failure is null
            ? new LabelScaleActionResult(true, $"{scale.Name} recibió {sent} producto(s).", details)
            : new LabelScaleActionResult(false, sent > 0 ? $"Se enviaron {sent} producto(s), pero {failure}" : failure, details);
    }

    /// <summary>
    /// Botón “Enviar a la balanza”. <paramref name="scaleId"/> null manda a todas las balanzas
    /// activas que reciben productos.
    /// </summary>
    public async Task<LabelScaleActionResult> SendNowAsync(Actor actor, Guid? scaleId, bool all, CancellationToken ct = default)
    {
        // labels.print is enough. Without it, catalog.manage is required.
        if (!actor.Has("labels.print")) actor.Require("catalog.manage");
        // An explicit id is used even if that scale is inactive. SyncProductsAsync then answers
        // that it does not receive products, or throws if the scale is deleted.
        var targets = scaleId is { } one
            ? [one]
            : await _data.ListAsync(_data.Query<LabelScale>()
                .Where(s => s.IsActive && s.SendProducts && s.DeletedUtc == null).Select(s => s.Id), ct);
        if (targets.Count == 0)
            return new LabelScaleActionResult(false, "No hay balanzas etiquetadoras configuradas. Agréguelas en Configuración › Impresoras y dispositivos.");

        var results = new List<LabelScaleActionResult>();
        foreach (var id in targets)
            results.Add(await SyncProductsAsync(id, all, ct));
        // The result is Ok only when every scale succeeded.
        return new LabelScaleActionResult(results.All(r => r.Ok),
            string.Join(" ", results.Select(r => r.Message)),
            results.SelectMany(r => r.Details ?? []).ToList());
    }

    public async Task<IReadOnlyList<LabelScaleRejectedDto>> GetRejectedAsync(Guid scaleId, CancellationToken ct = default)
    {
        var scale = await RequireAsync(scaleId, ct);
        var (items, syncs, _) = await CandidatesAsync(scale, ct);
        var fingerprints = items.ToDictionary(i => i.Item1.ProductId, i => i.Item2);
        // A product counts as rejected only while its current fingerprint still equals the
        // rejected one. A product that changed since then, or that is no longer active with a PLU,
        // is not listed.
        var rejectedIds = syncs.Values
            .Where(s => s.Error is not null && fingerprints.GetValueOrDefault(s.ProductId) == s.ErrorFingerprint)
            .Select(s => s.ProductId).ToList();
        var products = await _data.ListAsync(_data.Query<Product>().Where(p => rejectedIds.Contains(p.Id)).OrderBy(p => p.Name), ct);
        // The indexer cannot miss, because every id in rejectedIds came from syncs.
        return products.Select(p => new LabelScaleRejectedDto(p.Id, p.Code, p.Name, p.Plu, syncs[p.Id].Error!)).ToList();
    }

    /// <summary>
    /// A product is sent when it has no sync row, or when its current fingerprint matches neither
    /// the last one sent nor the last one rejected. A rejected product is therefore not retried
    /// until its data or the label format changes, unless the caller asks for all.
    /// </summary>
    private static bool NeedsSend(ScaleProductSync? sync, string fingerprint) =>
        sync is null || (sync.SentFingerprint != fingerprint && sync.ErrorFingerprint != fingerprint);

    private async Task<(int pending, int rejected)> CountPendingAsync(LabelScale scale, CancellationToken ct)
    {
        var (items, syncs, _) = await CandidatesAsync(scale, ct);
        int pending = 0, rejected = 0;
        foreach (var (product, fingerprint) in items)
        {
            var sync = syncs.GetValueOrDefault(product.ProductId);
            if (NeedsSend(sync, fingerprint)) pending++;
            if (sync?.Error is not null && sync.ErrorFingerprint == fingerprint) rejected++;
        }
        return (pending, rejected);
    }

    /// <summary>Productos activos con PLU y su resumen de envío, junto con su sincronización con esta balanza.</summary>
    private async Task<(List<(LabelScaleItem, string fingerprint)> items, Dictionary<Guid, ScaleProductSync> syncs, LabelScaleSendOptions? options)> CandidatesAsync(LabelScale scale, CancellationToken ct)
    {
        var products = await _data.ListAsync(_data.Query<Product>().Where(p => p.Plu != null && p.IsActive).OrderBy(p => p.Plu), ct);
        // The business format is read only for SAT scales. For the others the labels suffix is
        // empty and the options are null.
        var business = scale.IsSat ? await _reference.BusinessAsync(ct) : null;
        var labels = business is null ? "" : $"|{business.ScalePrefixFrom}|{business.ScalePluDigits}|{(business.ScaleValueIsPrice ? "$" : "g")}";
        var items = new List<(LabelScaleItem, string)>();
        foreach (var p in products)
        {
            var price = await _catalog.PriceForAsync(p, null, null, ct);
            // La llave que la balanza y el tiquete dan como código interno de producto: el Código de la
            // balanza si está escrito, o el propio PLU cuando es de 1 a 999 (la llave es de 3 dígitos).
            var key = p.ScaleKey
                ?? (long.TryParse(p.Plu, out var pluNumber) && pluNumber is > 0 and <= 999 ? pluNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
            var item = new LabelScaleItem(p.Id, p.Plu, key, p.Name, price, !p.AllowsFraction);
            items.Add((item, Fingerprint(item, labels)));
        }
        var syncs = (await _data.ListAsync(_data.Query<ScaleProductSync>().Where(s => s.ScaleId == scale.Id), ct))
            .ToDictionary(s => s.ProductId);
        // Solo con el formato de etiqueta del negocio: va con las llaves de los productos y sus PLU.
        var options = business is null ? null
            : new LabelScaleSendOptions(business.ScalePrefixFrom, business.ScalePluDigits, business.ScaleValueIsPrice,
                items.Where(i => i.Item1.Key is not null).Select(i => (i.Item1.Key!, i.Item1.Plu)).ToList());
        return (items, syncs, options);
    }

    private ScaleProductSync SyncFor(Guid scaleId, Guid productId, Dictionary<Guid, ScaleProductSync> syncs)
    {
        // The new row goes into both the store and the dictionary, so a second mark for the same
        // product in this run reuses it instead of adding a duplicate.
        if (syncs.TryGetValue(productId, out var sync)) return sync;
        sync = new ScaleProductSync(scaleId, productId);
        _data.Add(sync);
        syncs[productId] = sync;
        return sync;
    }

    /// <summary>Lo que se manda del producto (y de cómo quedó el código de la etiqueta) resumido: si nada cambia, no se repite el envío.</summary>
    private static string Fingerprint(LabelScaleItem i, string labels) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{i.Plu}|{i.Key}|{i.Name}|{i.Price:0.##}|{(i.ByUnit ? "U" : "P")}{labels}")))[..32];

    // ---------- tiquetes de la balanza ----------

    /// <summary>Guarda un tiquete que mandó la balanza. Devuelve false si ya estaba guardado (la balanza a veces reenvía).</summary>
    public async Task<bool> RegisterTicketAsync(Guid scaleId, IncomingScaleTicket t, CancellationToken ct = default)
    {
        var business = await _reference.BusinessAsync(ct);
        // The kind is cleared so the scale's time is read as wall-clock time in the business time
        // zone.
        var saleUtc = _clock.LocalToUtc(DateTime.SpecifyKind(t.SaleTimeLocal, DateTimeKind.Unspecified), business.TimeZoneId);
        // Duplicates are detected by scale, number and sale time. The same number at a different
        // sale time is stored as a new ticket.
        if (await _data.AnyAsync(_data.Query<ScaleTicket>().Where(x =>
            x.ScaleId == scaleId && x.Number == t.Number && x.SaleUtc == saleUtc), ct))
            return false;
        // Raw text is cut to 4000 characters. Warnings are joined with spaces, or stored as null
        // when there are none.
        var ticket = new ScaleTicket(scaleId, t.Number, saleUtc, t.Total,
            t.Raw.Length > 4000 ? t.Raw[..4000] : t.Raw,
            t.Warnings.Count == 0 ? null : string.Join(" ", t.Warnings),
            t.Complete, _clock.UtcNow);
        // Positions start at 1 and follow the order in which the scale sent the lines.
        int line = 1;
        foreach (var i in t.Items)
            ticket.AddLine(line++, i.Plu, i.Weight, i.Amount, i.UnitPrice);
        _data.Add(ticket);
        await _uow.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Tiquetes de los últimos tres días, recibidos o en un borrador, para tomarlos en la pantalla
    /// de venta. Con número solo muestra ese tiquete.
    /// </summary>
    public async Task<IReadOnlyList<ScaleTicketDto>> GetPendingTicketsAsync(string? number, CancellationToken ct = default)
    {
        // The window is measured on ReceivedUtc, not on sale time. At most 200 tickets are
        // returned, newest sale first.
        var since = _clock.UtcNow.AddDays(-3);
        var query = _data.Query<ScaleTicket>()
            .Where(t => (t.Status == ScaleTicketStatus.Pending || t.Status == ScaleTicketStatus.InCart) && t.ReceivedUtc >= since);
        var n = NormalizeNumber(number);
        // Input that does not normalize to a ticket number applies no filter, so the whole pending
        // list is returned.
        if (n is not null) query = query.Where(t => t.Number == n);
        var tickets = await _data.ListAsync(query.OrderByDescending(t => t.SaleUtc).Take(BatchSize), ct);
        return await ToDtosAsync(tickets, ct);
    }

    /// <summary>
    /// Anula un tiquete. Si estaba ligado a un borrador que ya no existe, antes lo suelta.
    /// </summary>
    public async Task<ScaleTicketDto> VoidTicketAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var ticket = await _data.FirstOrDefaultAsync(_data.Query<ScaleTicket>().Where(t => t.Id == id), ct)
            ?? throw AppException.NotFound("scale_ticket.not_found", "El tiquete de la balanza no existe.");
        // A draft that no longer exists is released first, so Void starts from a ticket that is no
        // longer tied to a draft.
        if (ticket.Status == ScaleTicketStatus.InCart && ticket.DraftId is { } draftId
            && !await _data.AnyAsync(_data.Query<SaleDraft>().Where(d => d.Id == draftId), ct))
            ticket.Release();
        ticket.Void(_clock.UtcNow);
        _audit.Add(new AuditEntry(_clock.UtcNow, "sales.scale_ticket_voided", actor.UserId, null, actor.Terminal,
            $"Tiquete {ticket.Number} por {ticket.Total:N0}"));
        await _uow.SaveChangesAsync(ct);
        return (await ToDtosAsync([ticket], ct))[0];
    }

    /// <summary>
    /// El número que escribe el cajero, o el código de barras del tiquete, llevado a 6 dígitos.
    /// <c>null</c> si no es un número de tiquete.
    /// </summary>
    public static string? NormalizeNumber(string? s)
    {
        var barcode = TicketNumberFromBarcode(s);
        if (barcode is not null) return barcode;
        // The barcode is tried first. Otherwise non-digits and leading zeros are dropped: "45" and
        // "0045" give "000045", while "0", an empty string and numbers of 7 or more digits give
        // null.
        var digits = new string((s ?? "").Where(char.IsAsciiDigit).ToArray()).TrimStart('0');
        return digits.Length is >= 1 and <= 6 ? digits.PadLeft(6, '0') : null;
    }

    /// <summary>
    /// El número de un código de barras EAN-13 de tiquete: <c>9</c> y los 6 dígitos del número,
    /// con el dígito verificador exacto. <c>null</c> si no es un código de tiquete.
    /// </summary>
    public static string? TicketNumberFromBarcode(string? code)
    {
        code = code?.Trim();
        if (code is null || code.Length != 13 || code[0] != '9' || !code.All(char.IsAsciiDigit)) return null;
        int weighted = 0;
        for (int i = 0; i < 12; i++) weighted += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The EAN-13 check weights the first 12 digits 1,3,1,3… and expects (10 − sum mod 10) mod
        // 10 as the last digit. For example, "9000001000000" gives 9·1 + 1·1 = 10, so the check
        // digit is 0, and it returns "000001". Digits 8 to 12 are covered by the check but not
        // returned.
        return (10 - weighted % 10) % 10 == code[12] - '0' ? code.Substring(1, 6) : null;
    }

    internal async Task<IReadOnlyList<ScaleTicketDto>> ToDtosAsync(IReadOnlyList<ScaleTicket> tickets, CancellationToken ct)
    {
        var scaleIds = tickets.Select(t => t.ScaleId).Distinct().ToList();
        var names = (await _data.ListAsync(_data.Query<LabelScale>().Where(s => scaleIds.Contains(s.Id)), ct))
            .ToDictionary(s => s.Id, s => s.Name);
        var byPlu = await ProductsByPluAsync(ct);
        var draftIds = tickets.Where(t => t.DraftId is not null).Select(t => t.DraftId!.Value).Distinct().ToList();
        var liveDrafts = draftIds.Count == 0 ? []
            : (await _data.ListAsync(_data.Query<SaleDraft>().Where(d => draftIds.Contains(d.Id)).Select(d => d.Id), ct)).ToHashSet();
        return tickets.Select(t => new ScaleTicketDto(t.Id, t.ScaleId, names.GetValueOrDefault(t.ScaleId) ?? "Balanza",
            t.Number, t.SaleUtc, t.Total,
            t.Status == ScaleTicketStatus.InCart && t.DraftId is { } d && !liveDrafts.Contains(d)
                ? ScaleTicketState.Pending : (ScaleTicketState)t.Status,
            t.Lines.OrderBy(l => l.Position).Select(l =>
            {
                var product = byPlu.GetValueOrDefault(PluNumber(l.Plu));
                // PLU 0 is a free-price line, and a weight of 0 there means it was sold by unit.
                // Non-numeric PLUs map to −1 and find no product.
                if (PluNumber(l.Plu) == 0)
                    return new ScaleTicketLineDto(l.Plu, null, "Precio libre", l.WeightKg, l.UnitPrice, l.Amount, l.WeightKg == 0);
                return new ScaleTicketLineDto(l.Plu, product?.Id, product?.Name, l.WeightKg, l.UnitPrice, l.Amount,
                    product is not null && !product.AllowsFraction);
            }).ToList(), t.Warnings, t.SaleNumber, t.ReceivedUtc)).ToList();
    }

    internal async Task<Dictionary<long, Product>> ProductsByPluAsync(CancellationToken ct)
    {
        // El PLU de texto ("001") se compara como número para que empate con el que manda la balanza.
        var products = await _data.ListAsync(_data.Query<Product>().Where(p => p.Plu != null && p.IsActive), ct);
        var by = new Dictionary<long, Product>();
        foreach (var p in products)
            if (long.TryParse(p.Plu, out var plu)) by.TryAdd(plu, p);
        return by;
    }

    internal static long PluNumber(string plu) => long.TryParse(plu, out var n) ? n : -1;

    // ---------- privado ----------

    private LabelScaleDto ToDto(LabelScale s, int pending, int rejected)
    {
        var s2 = _gateway.StatusOf(s.Id);
        bool connected = s2?.Reachable ?? false;
        // An inactive scale takes precedence over one with reception off, and reception off takes
        // precedence over live status. With no status, reception shows "detenida".
        var reception = !s.IsActive ? "inactiva" : !s.ReceiveTickets ? "sin recepción" : s2?.Reception ?? "detenida";
        var status = new LabelScaleStatusDto(connected, reception, s2?.Message,
            s2?.LastContactUtc, s2?.LastTicketUtc, s2?.LastSendUtc, s2?.LastSendMessage, pending, rejected);
        return new LabelScaleDto(s.Id, s.Name, s.Brand, s.Model, s.Ip, s.SendPort, s.ReceivePort, s.PcIp,
            s.SendProducts, s.ReceiveTickets, s.IsActive, status);
    }

    private async Task<LabelScale> RequireAsync(Guid id, CancellationToken ct) =>
        await _data.FirstOrDefaultAsync(_data.Query<LabelScale>().Where(s => s.Id == id && s.DeletedUtc == null), ct)
        ?? throw AppException.NotFound("scale.not_found", "La balanza no existe.");
}
