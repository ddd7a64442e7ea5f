using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

// El informe de caja para documentos. Llega el ID de la sesión y devuelve el
// informe y el marco de la caja. El informe lo calcula el servicio de caja:
// las mismas cifras que el corte X y el Z, que no se duplican aquí.
//
// Los mismos datos alimentan los dos diseños: el Informe Z y el conteo sin
// datos de venta. El segundo muestra lo contado, no lo esperado, y no anuncia
// que es el cierre. Por eso cada subclase dice con Blind cuál de los dos es.

public abstract class CashDocumentSource : DocumentSource<CashPrint>
{
    private readonly CashService cashService;
    private readonly DocumentFrameService frameService;
    private readonly IDataStore dataStore;

    /// <summary>
    /// Each subclass fixes this; it picks the report shape both in the query and in the title.
    /// </summary>
    protected abstract bool Blind { get; }

    protected CashDocumentSource(
        CashService cash,
        DocumentFrameService frames,
        IDataStore data)
    {
        cashService = cash;
        frameService = frames;
        dataStore = data;

        // Several fields return null instead of zero (ICL, the voided count and value,
        // TotalContado, the late-sale fields) so the layout can hide them. Ventas adds
        // ReturnsTotal back to NetTotal: a net total of 900 with returns of 100 prints 1000.
        // Cajero falls back to OpenedBy while the session is open. The voided value is shown apart
        // and does not enter the totals.
        Schema = new DocumentSchema<CashPrint>()
            .Frame(x => x.Frame)

            // El encabezado del documento: dice a quién corresponde, el
            // título y el número. El logo, la dirección y el IVA van en el
            // marco del punto de venta.
            .Text("Titulo", "Título (Informe Z, X o conteo)",
                x => Title(x.Report))
            .Bool("EsCierre", "Es cierre (informe Z)", x => x.Report.IsFinal)
            .Text("NumeroZ", "Número del cierre", x => x.Report.Number)
            .Text("Caja", "Caja", x => x.Report.Session.RegisterName)

            .DateTime("Apertura", "Apertura del turno",
                x => x.Frame.Local(x.Report.Session.OpenedUtc))
            .Text("AbiertoPor", "Abrió el turno",
                x => x.Report.Session.OpenedBy)
            .DateTime("Cierre", "Cierre del turno",
                x => x.Report.Session.ClosedUtc is { } c
                    ? x.Frame.Local(c)
                    : (DateTime?)null)
            .Text("CerradoPor", "Cerró el turno",
                x => x.Report.Session.ClosedBy)
            .Text("Cajero", "Cajero (quien cierra o, abierto, quien abrió)",
                x => x.Report.Session.ClosedBy
                    ?? x.Report.Session.OpenedBy)

            .DateTime("Generado", "Generado",
                x => x.Frame.Local(x.Report.GeneratedUtc))

            // Ventas.
            .Number("CantidadVentas", "Cantidad de ventas",
                x => x.Report.SalesCount)
            .Money("Ventas", "Ventas",
                x => x.Report.NetTotal + x.Report.ReturnsTotal)
            .Number("CantidadDevoluciones", "Cantidad de devoluciones",
                x => x.Report.ReturnsCount)
            .Money("Devoluciones", "Devoluciones",
                x => x.Report.ReturnsTotal)
            .Money("Descuentos", "Descuentos",
                x => x.Report.Discounts)
            .Money("Base", "Base", x => x.Report.Base)
            .Money("Impuestos", "Impuestos", x => x.Report.Tax)
            .Money("ICL", "ICL licores",
                x => x.Report.ByTax
                    .Where(t => t.Type == TaxType.LiquorTax)
                    .Sum(t => t.Tax) is var icl and not 0 ? icl : null)
            .Money("TotalNeto", "Total neto", x => x.Report.NetTotal)
            .Money("DocumentosPOS", "Documentos POS",
                x => x.Report.InternalTotal)
            .Money("DocumentosElectronicos", "Documentos electrónicos",
                x => x.Report.ElectronicTotal)
            .Money("Abonos", "Abonos y apartados recibidos",
                x => x.Report.ReceiptsTotal)

            // El turno.
            .Money("BaseInicial", "Base inicial",
                x => x.Report.Session.OpeningAmount)
            .Text("ZFiscal", "Z de la impresora fiscal",
                x => x.Report.Session.FiscalZNumber is { } z
                    ? $"{z} {x.Report.Session.FiscalMachineSerial}" : null)
            .Money("Entradas", "Entradas de efectivo",
                x => x.Report.CashIn)
            .Money("Salidas", "Salidas de efectivo",
                x => x.Report.CashOut)
            .Number("CantidadAnuladas", "Movimientos anulados",
                x => x.Report.Movements.Count(m => m.Void is not null) is
                    { } n and > 0 ? n : null)
            .Money("Anuladas", "Valor de los movimientos anulados (no suma)",
                x => x.Report.Movements.Where(m => m.Void is not null)
                    .Sum(m => m.Amount) is var a and not 0 ? a : null)

            // Lo que debe haber en caja y lo que se contó.
            .Money("EfectivoEsperado", "Efectivo esperado",
                x => x.Report.ExpectedCash)
            .Bool("MuestraEsperado", "Se muestra lo esperado (no es cierre ciego)",
                x => !x.Report.Blind)
            .Money("TotalContado", "Total contado en billetes y monedas",
                x => x.Report.Denominations is { Count: > 0 } d
                    ? d.Sum(i => i.Subtotal) : null)

            // Las ventas sin conexión llegadas después del cierre: entraron
            // al saldo, no al corte, y por eso se marcan aparte.
            .Number("VentasSinConexion", "Ventas sin conexión llegadas después del cierre",
                x => x.Report.LateSalesCount is { } n and > 0 ? n : null)
            .Money("VentasSinConexionValor", "Valor de esas ventas",
                x => x.Report.LateSalesCount > 0
                    ? x.Report.LateSalesTotal : null)
            .Money("VentasSinConexionEfectivo", "Efectivo de esas ventas",
                x => x.Report.LateSalesCount > 0
                    ? x.Report.LateCash : null)

            // Medios: el nombre del cobro y lo que se cobró.
            .List<MethodNameTotalDto>("Medios", "Medios de pago",
                x => Methods(x.Report), l => l
                    .Text("Medio", "Medio de pago", i => i.Name)
                    .Money("Valor", "Valor neto", i => i.Net))

            // Los impuestos de la venta.
            .List<CashTaxRow>("Impuestos", "Impuestos",
                x => x.Report.ByTax.Select(t => new CashTaxRow(
                    t.Type == TaxType.LiquorTax
                        ? "ICL licores"
                        : $"{t.TaxCode} {t.Percent:0.##}%",
                    t.Type == TaxType.LiquorTax,
                    t.Base,
                    t.Tax)),
                l => l
                    .Text("Impuesto", "Impuesto y tarifa", i => i.Name)
                    .Bool("EsICL", "Es ICL de licores", i => i.Liquor)
                    .Money("Base", "Base", i => i.Liquor ? null : i.Base)
                    .Money("Valor", "Valor", i => i.Tax))

            // Lo que la cajera contó. La moneda va en una columna propia; en
            // otra moneda el importe se muestra como texto junto a ella.
            .List<CashCountRow>("Conteos", "Lo contado al cerrar",
                x => x.Report.Session.Counts.Select(c =>
                {
                    // A foreign-currency count is named with its currency, say "Efectivo USD". Its
                    // money columns are left null and the text columns carry the amount with the
                    // code, because Money() formats in the legal currency. A difference of -12.5
                    // in USD prints "Faltante" and "12.50 USD"; a zero difference counts as
                    // "Sobrante".
                    var name = KindName(c.Method);
                    return new CashCountRow(
                        c.Currency is null ? name : $"{name} {c.Currency}",
                        c.Expected, c.Counted, c.Difference, c.Currency);
                }),
                l => l
                    .Text("Medio", "Medio", i => i.Name)
                    .Text("Moneda", "Moneda (si no es la legal)", i => i.Currency)
                    .Money("Esperado", "Esperado", i =>
                        i.Currency is null ? i.Expected : null)
                    .Money("Contado", "Contado", i =>
                        i.Currency is null ? i.Counted : null)
                    .Text("ContadoTexto", "Contado (con su moneda)", i =>
                        i.Currency is null ? CountryFormat.Money(i.Counted)
                                           : $"{i.Counted:N2} {i.Currency}")
                    .Text("Resultado", "Sobrante o faltante", i =>
                        i.Difference >= 0 ? "Sobrante" : "Faltante")
                    .Text("DiferenciaTexto", "Diferencia (con su moneda)", i =>
                        i.Currency is null ? CountryFormat.Money(Math.Abs(i.Difference))
                                           : $"{Math.Abs(i.Difference):N2} {i.Currency}"))

            // El desglose de billetes y monedas contados.
            .List<DenominationCountDto>("Billetes", "Billetes y monedas contados",
                x => x.Report.Denominations ?? [],
                l => l
                    .Money("Denominacion", "Valor del billete o moneda", i => i.Value)
                    .Number("Cantidad", "Cantidad", i => i.Quantity)
                    .Money("Subtotal", "Subtotal", i => i.Subtotal))

            // El efectivo en las otras monedas, al tipo del día.
            .List<ForeignCashDto>("OtrasMonedas", "Efectivo en otras monedas",
                x => x.Report.ForeignCash ?? [],
                l => l
                    .Text("Moneda", "Moneda", i => i.Currency)
                    .Text("Esperado", "Esperado", i => $"{i.Symbol} {i.Expected:N2}"))

            // Los movimientos del turno. El concepto cae al motivo cuando el
            // movimiento no tiene uno propio.
            .List<CashMovementDto>("Movimientos", "Entradas y salidas de efectivo",
                x => x.Report.Movements,
                l => l
                    .Text("Tipo", "Entrada o salida",
                        i => i.Flow == CashFlow.In ? "Entrada" : "Salida")
                    .Text("Concepto", "Concepto", i => i.Concept ?? i.Reason)
                    .Text("Motivo", "Detalle", i => i.Reason)
                    .Text("Tercero", "Tercero", i => i.ThirdParty)
                    .Text("Usuario", "Usuario", i => i.User)
                    .Money("Valor", "Valor", i => i.Amount)
                    .Text("Anulada", "Anulada (motivo)",
                        i => i.Void is { } v ? $"Anulada: {v.Reason}" : null));
    }

    /// <summary>
    /// Groups these documents under the cash category.
    /// </summary>
    protected override string Group => "Caja";

    protected override DocumentSchema<CashPrint> Schema { get; }

    /// <summary>
    /// Blind is checked before IsFinal, so a blind count never shows the Z title or its number,
    /// even on a final report. Only the Z title carries the number.
    /// </summary>
    private static string Title(CashReportDto r) =>
        r.Blind ? "CONTEO DE CAJA" :
        r.IsFinal ? "INFORME Z " + r.Number : "INFORME X (PARCIAL)";

    /// <summary>
    /// Named methods win when the report has any; otherwise the per-kind totals are used and named
    /// through KindName, so the list is never empty just because names are missing.
    /// </summary>
    private static IEnumerable<MethodNameTotalDto> Methods(CashReportDto r) =>
        r.ByMethodName is { Count: > 0 } n ? n
        : r.ByMethod.Select(m => new MethodNameTotalDto(
            m.Method, KindName(m.Method), m.Net));

    /// <summary>
    /// Kinds without a label print their enum name instead of failing.
    /// </summary>
    private static string KindName(PayMethod m) => m switch
    {
        PayMethod.Cash     => "Efectivo",
        PayMethod.Card     => "Tarjeta",
        PayMethod.Transfer => "Transferencias",
        _ => m.ToString()
    };

    protected override async Task<CashPrint?> GetAsync(
        Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        // Blind goes to the service, so the figures come back already shaped for a blind count. A
        // missing session yields null before any frame is built.
        var report = await cashService.ReportForPrintAsync(id, Blind, ct);
        if (report is null) return null;

        // The frame comes from the session's register, so the header matches the register that was
        // counted.
        var frame = await frameService.BuildAsync(
            report.Session.RegisterId, null, ct);
        return new CashPrint(report, frame);
    }

    // Por número muestra la sesión con ese cierre; en blanco, la última
    // sesión cerrada o, si no hay ninguna, la última abierta.
    public override async Task<Guid?> FindAsync(string number, CancellationToken ct = default)
    {
        var sessions = dataStore.Query<CashSession>();
        if (!string.IsNullOrWhiteSpace(number))
        {
            // The number is trimmed and must then equal ZNumber exactly; a blank or
            // whitespace-only number never reaches this branch.
            var n = number.Trim();
            return await dataStore.FirstOrDefaultAsync(
                sessions.Where(s => s.ZNumber == n).Select(s => (Guid?)s.Id), ct);
        }
        // With no number, the latest closed session wins, ordered by ClosedUtc; only when no
        // session has closed does the latest opened one stand in. No sessions at all gives null.
        return await dataStore.FirstOrDefaultAsync(
            sessions.Where(s => s.ClosedUtc != null)
                    .OrderByDescending(s => s.ClosedUtc)
                    .Select(s => (Guid?)s.Id), ct)
            ?? await dataStore.FirstOrDefaultAsync(
                sessions.OrderByDescending(s => s.OpenedUtc)
                        .Select(s => (Guid?)s.Id), ct);
    }

    // Los billetes y monedas contados, para el informe de cierre: un título
    // y una línea por denominación, en el orden en que se contó.
    protected static void Denominations(LayoutBuilder b)
    {
        // The band name and the placeholders must match the schema names: the "Billetes" list and
        // the Cantidad, Denominacion, Subtotal and TotalContado fields. Renaming any of them
        // leaves these lines blank.
        b.Band(ReportBandKind.ListHeader, "Billetes")
            .Separator()
            .Text("Conteo del efectivo", bold: true);
        b.Band(ReportBandKind.Detail, "Billetes")
            .Pair("{Cantidad} x {Denominacion}", "{Subtotal}");
        b.Band(ReportBandKind.ListFooter, "Billetes")
            .Pair("Total contado", "{TotalContado}", bold: true);
    }
}
