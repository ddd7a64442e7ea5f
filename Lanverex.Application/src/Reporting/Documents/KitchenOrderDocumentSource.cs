using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Restaurant;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

/// <summary>
/// La comanda de cocina, y la anulación de un plato, como documento. Trae la estación
/// (cocina, bar, repostería), la mesa o la cuenta y la ronda. Trae también los avisos de
/// anulación y de reimpresión, y el de empacar si es para llevar. Por último trae los platos,
/// con sus opciones, sus notas y sus tiempos.
/// </summary>
public sealed class KitchenOrderDocumentSource : DocumentSource<KitchenTicketPrint>
{
    /// <summary>La clave por la que se pide la comanda: <c>doc:comanda</c>.</summary>
    public const string SourceKey = "doc:comanda";

    /// <summary>
    /// Las opciones del envoltorio: las de Web (nombres en camelCase). Se crea una sola vez y
    /// se reutiliza.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IDataStore _data;
    private readonly DocumentFrameService _frames;

    /// <summary>Crea la fuente de la comanda de cocina.</summary>
    /// <param name="data">Para sacar la comanda enviada.</param>
    /// <param name="frames">Para componer el membrete del local.</param>
    public KitchenOrderDocumentSource(IDataStore data, DocumentFrameService frames)
    {
        _data = data;
        _frames = frames;

        // The field names defined here are the keys that Ticket refers to in {…} placeholders and
        // in when: conditions. Renaming one here means renaming it there too. Derived fields work
        // like this. TotalPlatos adds up quantities, not lines: 2 + 1 gives 3. RondaTexto turns
        // round 2 into "Ronda 2", and is null when there is no round. Empacar gives "EMPACAR ·
        // LISTO A LAS 19:30" when a promised time exists, plain "EMPACAR" without one, and null
        // when the order isn't takeaway.
        Schema = new DocumentSchema<KitchenTicketPrint>().Frame(x => x.Frame)

            // === La cabecera: lo primero que mira el de cocina ===
            .Text("Estacion", "Estación (cocina, bar…)", x => x.Data.Station)
            .Text("Mesa", "Mesa o cuenta (MESA 4, LLEVAR Juan…)", x => x.Data.Table)
            .Text("Zona", "Zona del salón", x => x.Data.Zone)
            .Text("Mesero", "Mesero", x => x.Data.Waiter)
            .Number("Cuenta", "Número de la cuenta del día", x => x.Data.OrderNumber)
            .Number("Personas", "Personas en la mesa", x => x.Data.Guests)
            .DateTime("Fecha", "Fecha y hora del envío", x => x.Data.TimeLocal)
            .Text("Hora", "Hora del envío", x => x.Data.TimeLocal.ToString("HH:mm"))
            .Number("Ronda", "Ronda (desde la segunda)", x => x.Data.Round)
            .Text("RondaTexto", "Ronda (texto)", x => x.Data.Round is { } r ? $"Ronda {r}" : null)

            // === Los avisos: anulación y reimpresión, que no se confundan con una comanda nueva ===
            .Bool("EsAnulacion", "Es anulación", x => x.Data.Void)
            .Text("Anulacion", "Aviso de anulación", x => x.Data.Void ? "*** ANULACIÓN - NO PREPARAR ***" : null)
            .Bool("EsReimpresion", "Es reimpresión", x => x.Reprint)
            .Text("Reimpresion", "Marca de reimpresión", x => x.Reprint ? "*** REIMPRESIÓN ***" : null)
            .Text("Aviso", "Aviso de la comanda (MARCHAR)", x => x.Data.Banner)

            // === Para llevar o domicilio: y, si hay hora prometida, cuándo tiene que estar lista ===
            .Bool("ParaLlevar", "Es para llevar o domicilio", x => x.Data.Takeaway)
            .Text("Empacar", "Aviso de empacar y hora de entrega", x => x.Data.Takeaway
                ? "EMPACAR" + (x.Data.PromisedLocal is { } p ? $" · LISTO A LAS {p:HH:mm}" : "")
                : null)
            .Text("HoraEntrega", "Hora prometida de entrega", x => x.Data.PromisedLocal?.ToString("HH:mm"))

            // === Las notas de la cuenta (las del envío, no las de los platos) ===
            .Text("Notas", "Notas de la cuenta", x => x.Data.Notes)
            .Number("TotalPlatos", "Total de platos", x => x.Data.Lines.Sum(l => l.Quantity))

            // === Los platos que se envían ===
            .List<KitchenTicketLine>("Lineas", "Platos", x => x.Data.Lines, l =>
                l.Number("Cantidad", "Cantidad", i => i.Quantity)
                 .Text("Producto", "Plato", i => i.Product)
                 .Text("Modificadores", "Modificadores y opciones", i => i.Modifiers)
                 .Text("Nota", "Nota del plato", i => i.Note)
                 .Text("Tiempo", "Tiempo (entradas, fuertes, postres)", i => i.Course)
                 .Text("TituloTiempo", "Título del tiempo (en el primer plato de cada tiempo)",
                     i => i.CourseStart && i.Course is { } c ? $"-- {c} --" : null)
                 .Text("Motivo", "Motivo de la anulación", i => i.VoidReason));
    }

    /// <summary>
    /// Both factory designs reference SourceKey, so this key must stay equal to it.
    /// </summary>
    protected override string Key => SourceKey;
    protected override string Name => "Comanda de cocina y anulación";
    protected override string Description => "La comanda que sale en cada estación (cocina, bar…) con los platos enviados, o la anulación de un plato.";
    protected override string Group => "Restaurante";
    protected override DocumentSchema<KitchenTicketPrint> Schema { get; }

    /// <summary>
    /// Guarda, en la comanda que se manda a imprimir, el ticket plano de siempre y el detalle de
    /// la comanda — para que quien la lee, si tiene publicado un diseño, lo pinte con él.
    /// </summary>
    /// <param name="classic">El ticket plano ya compuesto.</param>
    /// <param name="comanda">El detalle de la comanda que se pinta con el diseño.</param>
    public static string Pack(PrintDocumentDto classic, KitchenTicketData comanda)
        => JsonSerializer.Serialize(new KitchenTicketContent(
            classic.Title,
            classic.Lines,
            classic.OpenDrawer,
            comanda), Json);

    /// <summary>Lee el detalle de la comanda, o <c>null</c> si no viene o no se puede leer.</summary>
    public static KitchenTicketData? Unpack(string content)
    {
        // Malformed JSON yields null instead of throwing. The JSON literal null yields null
        // through the ?. operator.
        try { return JsonSerializer.Deserialize<KitchenTicketContent>(content, Json)?.Comanda; }
        catch (JsonException) { return null; }
    }


    /// <summary>
    /// A ticket prints as a reprint if it was stored as one, or if a copy is requested. Either
    /// condition alone is enough. The header frame is rebuilt on every load.
    /// </summary>
    protected override async Task<KitchenTicketPrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        // El id es el de la comanda enviada. Si ya no la hay, o no trae el detalle, no hay nada
        // que imprimir.
        var ticket = await _data.FirstOrDefaultAsync(
            _data.Query<KitchenTicket>().Where(t => t.Id == id), ct);
        if (ticket is null) return null;
        // Stored content without a readable detail produces no document. The flat ticket alone is
        // never printed from here.
        if (Unpack(ticket.Content) is not { } comanda) return null;

        // Sale marcada como reimpresión si ya lo era, o si se pide como copia.
        var reprint = ticket.Kind == KitchenTicketKind.Reprint || options.Copy;

        return new(comanda, reprint, await _frames.BuildAsync(ct: ct));
    }

    /// <summary>
    /// Busca la comanda más reciente de una cuenta, por su número (el de la cuenta del día); sin
    /// número, la última enviada de todas. Solo cuentan las que guardan el detalle.
    /// </summary>
    public override async Task<Guid?> FindAsync(string? number, CancellationToken ct = default)
    {
        // Match only tickets whose stored content carries a non-null detail object. This relies on
        // the Web options writing the Comanda property as "comanda" with no space after the colon.
        // A ticket packed with a null detail is stored as "comanda":null and is left out. Changing
        // the naming policy or the Json options breaks this filter.
        var q = _data.Query<KitchenTicket>().Where(t => t.Content.Contains("\"comanda\":{"));

        if (!string.IsNullOrWhiteSpace(number))
        {
            // A number that isn't an integer returns null; it never falls back to the latest
            // ticket overall.
            if (!int.TryParse(number.Trim(), out var n)) return null;
            // Daily numbers repeat from day to day, so take the most recently opened bill with
            // that number. Only that bill is searched. If it has no ticket with detail, the result
            // is null even when an older bill with the same number has one.
            var last = _data.Query<DiningOrder>().Where(o => o.DailyNumber == n).OrderByDescending(o => o.OpenedUtc).Select(o => o.Id);
            var ids = await _data.ListAsync(last, ct);
            if (ids.Count == 0) return null;
            q = q.Where(t => t.OrderId == ids[0]);
        }

        // The cast to Guid? makes an empty result come back as null rather than Guid.Empty.
        return await _data.FirstOrDefaultAsync(q.OrderByDescending(t => t.CreatedUtc).Select(t => (Guid?)t.Id), ct);
    }

    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        // En rollo de 80 y de 58: el mismo contenido, letra algo más pequeña en el más estrecho.
        yield return new FactoryDesign("comanda-80", "Comanda 80 mm",
            "La comanda de cocina y la anulación en rollo de 80 mm, con letra grande.",
            SourceKey, Ticket(80));
        yield return new FactoryDesign("comanda-58", "Comanda 58 mm",
            "La comanda de cocina y la anulación en rollo de 58 mm, con letra grande.",
            SourceKey, Ticket(58));
    }

    /// <summary>
    /// El formato de fábrica de la comanda: la estación en grande, el aviso de anulación y el
    /// de reimpresión si los hay, el aviso de la comanda, la mesa o la cuenta en grande, el
    /// aviso de empacar, y el número, las personas, la hora, el mesero y la ronda. Luego los
    /// platos, uno por línea, con cantidad y nombre, y debajo las opciones, la nota y el motivo
    /// de anulación; y, al final, las notas de la cuenta.
    /// </summary>
    internal static ReportLayout Ticket(int paperMm)
    {
        // Roll widths of 58 mm or less get size 12 for the large lines, wider rolls get 14. So
        // Ticket(58) gives 12 and Ticket(80) gives 14.
        var big = paperMm <= 58 ? 12 : 14;
        const ReportTextAlign C = ReportTextAlign.Center;
        var b = LayoutBuilder.Roll(paperMm);

        // La estación, en grande: lo primero que se lee.
        b.Band(ReportBandKind.Detail).Field("Estacion", bold: true, align: C, size: big);

        // Y la anulación y la reimpresión, para que no se confundan con una comanda nueva.
        b.Band(ReportBandKind.Detail, when: "EsAnulacion").Field("Anulacion", bold: true, align: C, size: big);
        b.Band(ReportBandKind.Detail, when: "EsReimpresion").Field("Reimpresion", bold: true, align: C);
        // The Aviso text is wrapped in asterisks only when Aviso has a value. Its condition is the
        // field itself.
        b.Band(ReportBandKind.Detail, when: "Aviso").Text("*** {Aviso} ***", bold: true, align: C);

        // La mesa o la cuenta, en grande también: es a dónde hay que llevarlo.
        b.Band(ReportBandKind.Detail).Field("Mesa", bold: true, align: C, size: big);

        // Y, para llevar o domicilio, el aviso de empacarlo — y a qué hora tiene que estar listo.
        b.Band(ReportBandKind.Detail, when: "Empacar").Field("Empacar", bold: true, align: C);

        b.Band(ReportBandKind.Detail)
         .Pair("Cuenta {Cuenta} · {Personas} pers.", "{Hora}", rightShare: .42)
         .Pair("Mesero: {Mesero}", "{RondaTexto}", rightShare: .42)
         .Separator();

        // Los platos: el título del tiempo delante del primero de cada tiempo, la cantidad y el
        // nombre, y debajo, con el margen, las opciones, la nota y el motivo de la anulación.
        b.Band(ReportBandKind.Detail, "Lineas", "TituloTiempo").Field("TituloTiempo", bold: true, align: C);
        // This band has no condition field, so every dish prints its quantity line. The bands
        // below print only when their own field has a value.
        b.Band(ReportBandKind.Detail, "Lineas").Text("{Cantidad} x {Producto}", bold: true, size: big);
        b.Band(ReportBandKind.Detail, "Lineas", "Modificadores").Text("   {Modificadores}");
        b.Band(ReportBandKind.Detail, "Lineas", "Nota").Text("   NOTA: {Nota}", bold: true);
        b.Band(ReportBandKind.Detail, "Lineas", "Motivo").Text("   Motivo: {Motivo}");

        // Las notas de la cuenta (las del envío), al final, con su línea a propósito delante.
        b.Band(ReportBandKind.ReportFooter, when: "Notas")
         .Separator()
         .Field("Notas");

        return b.Build();
    }

    /// <summary>La comanda tal cual se manda a imprimir: el ticket plano y el detalle, en la
    /// copia del documento.</summary>
    private sealed record KitchenTicketContent(string Title, IReadOnlyList<PrintLine> Lines, bool OpenDrawer, KitchenTicketData Comanda);
}
