/*
 * Builds the pre-bill print for one dining order and the roll-paper layouts that print it.
 * GetAsync loads the order by id, resolves its table names and the zone of its main table, sorts
 * the billable items by when they were added, and stamps the current local time in the business
 * time zone to build a PreBillPrint. Schema exposes that print as named fields, and Ticket refers
 * to those fields by name, both inside braces and in its band conditions. FindAsync turns a typed
 * account number into an order id, and FactoryDesigns offers Ticket at 80 mm and 58 mm.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Restaurant;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Restaurant;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// La precuenta de una mesa — lo que ha consumido hasta el momento —
/// como documento reutilizable. Trae el aviso de que no es factura y la
/// propina sugerida; se compone con los campos y se imprime en rollo.
/// No es factura, y la propina es sugerida: el cliente decide si la paga.
/// </summary>
public sealed class PreBillDocumentSource : DocumentSource<PreBillPrint>
{
    private readonly IDataStore _data;
    private readonly DocumentFrameService _frames;
    private readonly ReferenceData _reference;
    private readonly IClock _clock;

    /// <summary>
    /// Key and both factory designs use this key, which ties the designs to this source.
    /// </summary>
    public const string SourceKey = "doc:precuenta";

    public PreBillDocumentSource(IDataStore data, DocumentFrameService frames,
        ReferenceData reference, IClock clock)
    {
        _data = data;
        _frames = frames;
        _reference = reference;
        _clock = clock;
    }

    protected override string Key => SourceKey;
    protected override string Name => "Precuenta de la mesa";
    protected override string Description =>
        "Lo que lleva consumido una mesa, con el subtotal y la propina sugerida; " +
        "para llevar y domicilio, los datos de entrega.";
    protected override string Group => "Restaurante";

    /// <summary>
    /// Delivery fields return null unless Takeaway is set, so dine-in orders leave them empty for
    /// Ticket's band conditions. TotalConPropina is Subtotal plus Tip, so a subtotal of 50000 with
    /// a tip of 5000 gives 55000. LeyendaPropina is null when the tip is zero. TipoEntrega is null
    /// for any kind other than Takeout or Delivery. HoraEntrega is null when no promised time is
    /// set. Courtesy lines show CORTESÍA in Valor instead of their amount.
    /// </summary>
    protected override DocumentSchema<PreBillPrint> Schema { get; } =
        DocumentFrameFields.Frame<PreBillPrint>(new DocumentSchema<PreBillPrint>(), x => x.Frame)
            .Text("Titulo", "Título (PRECUENTA)", _ => "PRECUENTA")
            .Text("Leyenda", "Leyenda (no es factura)", _ => "No es factura ni documento equivalente")
            .Text("Mesa",   "Mesa o cuenta (MESA 4, LLEVAR Juan…)", x => x.Table)
            .Text("Zona",   "Zona del salón",                       x => x.Zone)
            .Text("Mesero", "Mesero",          x => x.Waiter)
            .Number("Cuenta",   "Número de la cuenta del día", x => x.OrderNumber)
            .Number("Personas", "Personas en la mesa",         x => x.Guests)
            .DateTime("Fecha",  "Fecha y hora",                x => x.TimeLocal)
            .Bool("ParaLlevar", "Es para llevar o domicilio",  x => x.Takeaway)
            .Text("TipoEntrega", "DOMICILIO o PARA LLEVAR", x => x.Kind switch
            {
                DiningOrderKind.Takeout => "PARA LLEVAR",
                DiningOrderKind.Delivery => "DOMICILIO",
                _ => null
            })
            .Text("Cliente", "Cliente (para llevar y domicilio)",
                  x => x.Takeaway ? x.Customer : null)
            .Text("TelefonoCliente", "Teléfono del cliente",
                  x => x.Takeaway ? x.Phone : null)
            .Text("DireccionEntrega", "Dirección de entrega",
                  x => x.Takeaway ? x.Address : null)
            .Text("ReferenciaDireccion", "Referencia de la dirección",
                  x => x.Takeaway ? x.AddressReference : null)
            .Text("HoraEntrega", "Hora de entrega",
                  x => x.Takeaway ? x.PromisedLocal?.ToString("HH:mm") : null)
            .Money("Subtotal", "Subtotal (impuestos incluidos)", x => x.Subtotal)
            .Number("PorcentajePropina", "Propina sugerida (%)", x => x.TipPercent)
            .Money("Propina", "Propina sugerida", x => x.Tip)
            .Money("TotalConPropina", "Total con propina", x => x.Subtotal + x.Tip)
            .Text("LeyendaPropina", "Aviso de propina voluntaria",
                  x => x.Tip > 0m
                      ? "La propina es voluntaria. Puede aceptarla, cambiar su valor o " +
                        "pedir que se retire."
                      : null)
            .Number("TotalItems", "Total de ítems", x => x.Lines.Count)
            .List<PreBillLine>("Lineas", "Consumo", x => x.Lines, l => l
                .Number("Cantidad", "Cantidad",         i => i.Quantity)
                .Text("Producto", "Producto",           i => i.Product)
                .Text("Modificadores", "Modificadores y opciones", i => i.Modifiers)
                .Money("Precio", "Precio unitario",     i => i.UnitPrice)
                .Money("Total", "Total de la línea",    i => i.Total)
                .Bool("EsCortesia", "Es cortesía",      i => i.Courtesy)
                .Text("Valor", "Valor (o CORTESÍA)",    i => i.Courtesy
                    ? "CORTESÍA" : CountryFormat.Money(i.Total)));

    /// <summary>
    /// La precuenta de una cuenta abierta del día.
    /// </summary>
    protected override async Task<PreBillPrint?> GetAsync(Guid id, DocumentLoadOptions options,
        CancellationToken ct)
    {
        // An unknown id ends the load here with null.
        if (await _data.FirstOrDefaultAsync(
                _data.Query<DiningOrder>().Where(o => o.Id == id), ct) is not { } order) return null;

        // The business profile supplies both the time zone for the local times and the suggested
        // tip percent.
        var profile = await _reference.BusinessAsync(ct);
        string? main = null;
        var tables = new Dictionary<Guid, string>();
        // Table names and the zone are looked up only when the order has a main table. Otherwise
        // the dictionary stays empty, the zone stays null, and Label receives no names.
        if (order.MainTableId is { } mainId)
        {
            // This covers every table linked to the order, not just the main one.
            var ids = order.Tables.ToList();
            tables = (await _data.ListAsync(
                _data.Query<DiningTable>().Where(t => ids.Contains(t.Id))
                    .Select(t => new { t.Id, t.Name }), ct))
                .ToDictionary(t => t.Id, t => t.Name);
            // The table is joined to its zone through ZoneId, and only the zone name is kept. The
            // result is null if no matching row is found.
            main = await _data.FirstOrDefaultAsync(
                _data.Query<DiningTable>().Where(t => t.Id == mainId)
                    .Join(_data.Query<DiningZone>(), t => t.ZoneId, z => z.Id,
                        (t, z) => z.Name), ct);
        }

        // Only Billable items are printed, oldest first. The count of these lines is what
        // TotalItems reports.
        var lines = order.Billable.OrderBy(i => i.AddedUtc).Select(i => new PreBillLine(
                i.Quantity, i.ProductName, i.Modifiers, i.UnitPrice, i.Total, i.IsCourtesy))
            .ToList();

        // Fecha is the moment of printing, not when the order was opened. The promised time is
        // converted to local time only when it is set.
        return new PreBillPrint(await _frames.BuildAsync(ct: ct),
            RestaurantService.Label(order, tables),
            main,
            order.WaiterName, order.DailyNumber, order.Guests,
            _clock.ToLocal(_clock.UtcNow, profile.TimeZoneId),
            order.Kind,
            order.TabName, order.Phone, order.Address, order.AddressReference,
            order.PromisedUtc is { } p ? _clock.ToLocal(p, profile.TimeZoneId) : null,
            lines,
            profile.SuggestedTipPercent);
    }

    public override async Task<Guid?> FindAsync(string? number, CancellationToken ct = default)
    {
        // Con número, la cuenta del día que lo lleva; sin número, la más reciente
        // con artículos.
        var q = _data.Query<DiningOrder>().Where(o => o.Items.Any());
        if (!string.IsNullOrWhiteSpace(number))
        {
            // Text that does not parse returns null instead of falling back to the latest order.
            // For example, " 12 " trims and parses to 12, while "A12" returns null.
            if (!int.TryParse(number.Trim(), out var n)) return null;
            // Several orders can carry the same daily number. The descending sort on OpenedUtc
            // below picks the most recently opened one.
            q = q.Where(o => o.DailyNumber == n);
        }
        return await _data.FirstOrDefaultAsync(
            q.OrderByDescending(o => o.OpenedUtc).Select(o => (Guid?)o.Id), ct);
    }

    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // The two designs differ only in the paper width passed to Ticket.
        yield return new FactoryDesign("precuenta-80", "Precuenta 80 mm",
            "La precuenta de la mesa en rollo de 80 mm.", SourceKey, Ticket(80));
        yield return new FactoryDesign("precuenta-58", "Precuenta 58 mm",
            "La precuenta de la mesa en rollo de 58 mm.", SourceKey, Ticket(58));
    }

    internal static ReportLayout Ticket(int paperMm)
    {
        // Title and total lines use size 12 on paper 58 mm wide or narrower and 14 otherwise, so
        // an 80 mm roll gets 14.
        var wide = paperMm <= 58 ? 12 : 14;
        var b = LayoutBuilder.Roll(paperMm);
        // Bands given a when argument name a schema field as their condition. The rightShare
        // values work out to 0.65 (1 - .35) and 0.55 (1 - .45) for the right column of each Pair.
        b.Band(ReportBandKind.ReportHeader)
         .Field("RazonSocial", wide, bold: true, align: ReportTextAlign.Center)
         .Band(ReportBandKind.ReportHeader, when: "Nit")
         .Field("Nit", align: ReportTextAlign.Center)
         .Band(ReportBandKind.ReportHeader).Separator()
         .Field("Titulo", wide, bold: true, align: ReportTextAlign.Center)
         .Field("Leyenda", align: ReportTextAlign.Center)
         .Pair("{Mesa}", "Cuenta {Cuenta}", rightShare: 1 - .35)
         .Pair("Mesero: {Mesero}", "{Fecha}", rightShare: 1 - .45)
         .Band(ReportBandKind.ReportHeader, when: "ParaLlevar").Separator()
             .Field("TipoEntrega", bold: true, align: ReportTextAlign.Center)
             .Text("Cliente: {Cliente}", bold: true, align: ReportTextAlign.Left)
         .Band(ReportBandKind.ReportHeader, when: "TelefonoCliente")
             .Text("Tel: {TelefonoCliente}", align: ReportTextAlign.Left)
         .Band(ReportBandKind.ReportHeader, when: "DireccionEntrega")
             .Field("DireccionEntrega", bold: true, align: ReportTextAlign.Left)
         .Band(ReportBandKind.ReportHeader, when: "ReferenciaDireccion")
             .Field("ReferenciaDireccion", align: ReportTextAlign.Left)
         .Band(ReportBandKind.ReportHeader, when: "HoraEntrega")
             .Text("Entregar a las {HoraEntrega}", bold: true, align: ReportTextAlign.Left)
         .Band(ReportBandKind.ReportHeader).Separator()
         .Band(ReportBandKind.Detail, "Lineas")
             .Pair("{Cantidad} {Producto}", "{Valor}", rightShare: 1 - .35)
         .Band(ReportBandKind.Detail, "Lineas", "Modificadores")
             .Text(text: "  {Modificadores}", align: ReportTextAlign.Left)
         .Band(ReportBandKind.ReportFooter).Separator()
         .Pair("Subtotal (impuestos incluidos)", "{Subtotal}", bold: true, rightShare: 1 - .35)
         .Band(ReportBandKind.ReportFooter, when: "Propina")
             .Pair("Propina sugerida {PorcentajePropina} %", "{Propina}", rightShare: 1 - .35)
             .Pair("TOTAL CON PROPINA", "{TotalConPropina}", bold: true, size: wide,
                   rightShare: 1 - .45)
             .Space(2)
             .Field("LeyendaPropina", align: ReportTextAlign.Center)
         .Band(ReportBandKind.ReportFooter).Space(2);
        // The shared roll footer is added after every band here and before the layout is built.
        DocumentHeaders.RollFooter(b);
        return b.Build();
    }
}
