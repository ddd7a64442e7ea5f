using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Common;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;

namespace Lanverex.Application.Retail;

/// <summary>
/// Los comprobantes de retención (IVA e ISLR) de las compras: el registro del período, cada
/// comprobante en PDF y el archivo del período para el SENIAT. También el RIF y el IVA por tarifa
/// de una compra, como los piden los libros de compras y de ventas y las constancias.
/// </summary>
public sealed class WithholdingVoucherService(IDataStore data, ReferenceData reference, IWithholdingVoucherRenderer renderer)
{
    private static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>Los comprobantes del tipo emitidos en el período, por número.</summary>
    public async Task<IReadOnlyList<WithholdingVoucherDto>> ListAsync(Actor actor, WithholdingVoucherType kind,
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        return (await LoadAsync(kind, from, to, ct)).Select(x => new WithholdingVoucherDto(x.Voucher.Id, kind,
            x.Voucher.Number, x.Voucher.IssuedOn, x.Purchase.Id, x.Purchase.Number, x.Purchase.SupplierName,
            RifText(x.Purchase.SupplierTaxId), x.Purchase.InvoiceReference, x.Purchase.ControlNumber, x.Purchase.InvoiceDate,
            x.Purchase.Total, Lines(x.Voucher.Kind, x.Purchase).Sum(l => l.Base), x.Voucher.Amount, x.Voucher.Amount == 0)).ToList();
    }

    /// <summary>El comprobante en PDF, para entregarlo al proveedor.</summary>
    public async Task<GeneratedFileDto> PdfAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var voucher = await data.FindAsync<WithholdingVoucher>(id, ct)
            ?? throw AppException.NotFound("withholding.not_found", "Comprobante de retención no encontrado.");
        var purchase = await data.FindAsync<PurchaseEntry>(voucher.PurchaseEntryId, ct)
            ?? throw AppException.NotFound("purchase.not_found", "Compra no encontrada.");
        var business = await reference.BusinessAsync(ct);
        var month = voucher.IssuedOn.ToString("MMMM yyyy", CountryFormat.Culture);
        var pdf = renderer.Render(new WithholdingVoucherPrint((WithholdingVoucherType)voucher.Kind, voucher.Number,
            voucher.IssuedOn, char.ToUpper(month[0]) + month[1..], business.Name, RifText(business.TaxId), business.Address,
            purchase.SupplierName, RifText(purchase.SupplierTaxId), purchase.InvoiceReference ?? "", purchase.ControlNumber,
            purchase.InvoiceDate, Lines(voucher.Kind, purchase), voucher.Amount == 0));
        return new GeneratedFileDto($"retencion-{voucher.Number}.pdf", "application/pdf", pdf);
    }

    /// <summary>
    /// El archivo del período para el SENIAT: el TXT de las retenciones de IVA (una fila por
    /// tarifa de cada comprobante) o el XML de las de ISLR (una por retención). Los anulados no van.
    /// </summary>
    public async Task<GeneratedFileDto> FileAsync(Actor actor, WithholdingVoucherType kind, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var rows = (await LoadAsync(kind, from, to, ct)).Where(x => x.Voucher.Amount != 0).ToList();
        var agent = RifPlain((await reference.BusinessAsync(ct)).TaxId);
        static string M(decimal v) => v.ToString("0.00", Inv);
        static string Or0(string? v) => string.IsNullOrWhiteSpace(v) ? "0" : v.Trim();
        if (kind == WithholdingVoucherType.Vat)
        {
            var txt = new StringBuilder();
            foreach (var (v, p) in rows)
            {
                var (lines, nonCredit) = VatBreakdown(p);
                foreach (var l in lines)
                    txt.AppendJoin('\t', agent, v.IssuedOn.ToString("yyyyMM", Inv), (p.InvoiceDate ?? v.IssuedOn).ToString("yyyy-MM-dd", Inv),
                        "C", "01", RifPlain(p.SupplierTaxId), Or0(p.InvoiceReference), Or0(p.ControlNumber), M(p.Total),
                        M(l.Base), M(l.Withheld), "0", v.Number, M(ReferenceEquals(l, lines[0]) ? nonCredit : 0), M(l.RatePercent), "0").Append("\r\n");
            }
            return new GeneratedFileDto($"retenciones-iva-{from:yyyyMMdd}-{to:yyyyMMdd}.txt", "text/plain",
                Encoding.Latin1.GetBytes(txt.ToString()));
        }

        var conceptIds = rows.SelectMany(x => x.Purchase.Retentions).Select(r => r.ConceptId).Distinct().ToList();
        var codes = (await data.ListAsync(data.Query<RetentionConcept>().Where(c => conceptIds.Contains(c.Id)), ct))
            .ToDictionary(c => c.Id, c => c.Code);
        var xml = new XElement("RelacionRetencionesISLR", new XAttribute("RifAgente", agent),
            new XAttribute("Periodo", from.ToString("yyyyMM", Inv)),
            rows.SelectMany(x => x.Purchase.Retentions.Where(r => r.Kind == (int)RetentionKind.Source).Select(r =>
                new XElement("DetalleRetencion",
                    new XElement("RifRetenido", RifPlain(x.Purchase.SupplierTaxId)),
                    new XElement("NumeroFactura", Or0(x.Purchase.InvoiceReference)),
                    new XElement("NumeroControl", Or0(x.Purchase.ControlNumber)),
                    new XElement("FechaOperacion", (x.Purchase.InvoiceDate ?? x.Voucher.IssuedOn).ToString("dd/MM/yyyy", Inv)),
                    new XElement("CodigoConcepto", codes.GetValueOrDefault(r.ConceptId) ?? ""),
                    new XElement("MontoOperacion", M(r.Base)),
                    new XElement("PorcentajeRetencion", M(r.RatePercent))))));
        return new GeneratedFileDto($"retenciones-islr-{from:yyyyMMdd}-{to:yyyyMMdd}.xml", "application/xml",
            Encoding.Latin1.GetBytes(new XDeclaration("1.0", "ISO-8859-1", null) + "\r\n" + xml));
    }

    /// <summary>Los comprobantes del tipo en el período con su compra.</summary>
    private async Task<List<(WithholdingVoucher Voucher, PurchaseEntry Purchase)>> LoadAsync(WithholdingVoucherType kind,
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Compared as ints taken first: EF cannot turn a contract enum into the domain one.
        var kindValue = (int)kind;
        var vouchers = await data.ListAsync(data.Query<WithholdingVoucher>()
            .Where(v => (int)v.Kind == kindValue && v.IssuedOn >= from && v.IssuedOn <= to).OrderBy(v => v.Number), ct);
        var ids = vouchers.Select(v => v.PurchaseEntryId).Distinct().ToList();
        var purchases = (await data.ListAsync(data.Query<PurchaseEntry>().Where(p => ids.Contains(p.Id)), ct)).ToDictionary(p => p.Id);
        return vouchers.Where(v => purchases.ContainsKey(v.PurchaseEntryId)).Select(v => (v, purchases[v.PurchaseEntryId])).ToList();
    }

    /// <summary>
    /// Las filas del comprobante: para el IVA una por tarifa (el exento en la primera), para el ISLR
    /// una por retención practicada.
    /// </summary>
    private static List<WithholdingVoucherLine> Lines(WithholdingVoucherKind kind, PurchaseEntry p)
    {
        if (kind == WithholdingVoucherKind.IncomeTax)
            return p.Retentions.Where(r => r.Kind == (int)RetentionKind.Source).Select(r =>
                new WithholdingVoucherLine(r.Name, p.Total, 0, r.Base, r.RatePercent, 0, r.RatePercent, r.Amount)).ToList();
        var (lines, nonCredit) = VatBreakdown(p);
        return lines.Select((l, i) => new WithholdingVoucherLine("Compra", l.Base + l.Tax + (i == 0 ? nonCredit : 0),
            i == 0 ? nonCredit : 0, l.Base, l.RatePercent, l.Tax, l.Tax == 0 ? 0 : Math.Round(l.Withheld * 100 / l.Tax, 2),
            l.Withheld)).ToList();
    }

    /// <summary>El RIF sin guiones ni espacios, en mayúsculas: «j-12345678-9» da «J123456789».</summary>
    public static string RifPlain(string? document) =>
        new((document ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>El RIF con sus guiones («J-12345678-9»), o «—» si no tiene la forma de un RIF.</summary>
    public static string RifText(string? document)
    {
        var rif = RifPlain(document);
        return rif.Length == 10 && "VEJPGC".Contains(rif[0]) && rif[1..].All(char.IsAsciiDigit)
            ? $"{rif[0]}-{rif[1..9]}-{rif[9]}"
            : "—";
    }

    /// <summary>
    /// La base y el IVA de la compra por tarifa, con el IVA retenido repartido entre las tarifas
    /// según su IVA, y lo que no da derecho a crédito fiscal: las líneas exentas, o toda la compra
    /// cuando su IVA se llevó al costo.
    /// </summary>
    public static (List<VatBreakdownLine> Lines, decimal NonCredit) VatBreakdown(PurchaseEntry p)
    {
        if (p.VatAsCost) return ([], p.Total);
        var withheld = p.Retentions.Where(r => r.Kind == (int)RetentionKind.Vat).Sum(r => r.Amount);
        var taxed = p.Lines.Where(l => l.TaxPercent > 0).GroupBy(l => l.TaxPercent)
            .Select(g => (Rate: g.Key, Base: g.Sum(l => l.Total), Tax: g.Sum(l => l.TaxAmount))).ToList();
        var tax = taxed.Sum(x => x.Tax);
        var lines = taxed.Select(x => new VatBreakdownLine(x.Rate, x.Base, x.Tax,
            tax == 0 ? 0 : Math.Round(withheld * x.Tax / tax, 2))).ToList();
        return (lines, p.Lines.Where(l => l.TaxPercent == 0).Sum(l => l.Total));
    }
}
