/*
 * Builds the printable sale document. It looks up a sale by id, reads its electronic invoice data
 * and the header for its register, and packs them into a SalePrint for the sale schema. It can
 * also turn a typed number into a sale id. It tries the sale number first, then the electronic
 * document number, and with no number it falls back to the newest sale. FactoryDesigns offers the
 * built-in ticket and letter-page layouts, tied to this source's key.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;
using Lanverex.Reporting;

namespace Lanverex.Application.Reporting.Documents;

// La salida (SaleDocument) solo lleva la venta. Aquí se resuelven el registro (su
// encabezado, con resolución y licencia) y la factura electrónica, juntos.
public sealed class SaleDocumentSource(
    PosService pos, SaleFiscalInfoReader fiscal, DocumentFrameService frames, IDataStore data)
    : DocumentSource<SalePrint>
{
    public const string SourceKey = "doc:venta";

    protected override string Key => SourceKey;
    protected override string Name => "Venta, factura y devolución";
    protected override string Description => "Una venta con sus productos, pagos e impuestos, y su factura electrónica si la tiene.";
    protected override string Group => "Ventas";

    protected override DocumentSchema<SalePrint> Schema => SaleDocument.Schema;

    protected override async Task<SalePrint?> GetAsync(Guid id, DocumentLoadOptions options, CancellationToken ct)
    {
        // This existence check returns null for an unknown id before the POS service or the fiscal
        // reader is called.
        if (!await data.AnyAsync(
                data.Query<Sale>().Where(s => s.Id == id),
                ct))
        {
            return null;
        }

        var sale = await pos.GetSaleAsync(id, ct);
        // The register id comes from a separate query on the same sale row, and it chooses which
        // header frame gets built.
        var registerId = await data.FirstOrDefaultAsync(
            data.Query<Sale>().Where(s => s.Id == id).Select(s => s.RegisterId),
            ct);

        var fiscalDoc = await fiscal.ReadAsync(sale, ct);
        var header = await frames.BuildAsync(registerId, null, ct);
        return new SalePrint(sale, fiscalDoc, header, options.Copy);
    }

    // La búsqueda resuelve al documento: el número de la venta, o el de la factura.
    public override async Task<Guid?> FindAsync(string number, CancellationToken ct = default)
    {
        var sales = data.Query<Sale>();
        if (!string.IsNullOrWhiteSpace(number))
        {
            // The number is trimmed so that one pasted with spaces around it still matches
            // exactly.
            var n = number.Trim();
            var sale = await data.FirstOrDefaultAsync(
                sales.Where(s => s.Number == n).Select(s => (Guid?)s.Id), ct);
            if (sale.HasValue)
            {
                return sale;
            }

            // This is only reached when no sale has that number. It returns the invoice's SaleId,
            // or null if neither lookup matches.
            var fromInvoice = await data.FirstOrDefaultAsync(
                data.Query<ElectronicDocument>().Where(d => d.Number == n).Select(d => (Guid?)d.SaleId), ct);
            return fromInvoice;
        }

        // Sin número, la venta más reciente.
        return await data.FirstOrDefaultAsync(
            sales.OrderByDescending(s => s.IssuedUtc).Select(s => (Guid?)s.Id), ct);
    }

    /// <summary>
    /// There are three designs in a fixed order: two roll tickets that differ only in width (80 and
    /// 58 mm), then a letter sheet.
    /// </summary>
    public override IEnumerable<FactoryDesign> FactoryDesigns()
    {
        yield return new FactoryDesign(
            "venta-tiquete-80", "Tiquete de venta 80 mm",
            "El tiquete de venta y de la factura electrónica en rollo de 80 mm.",
            SourceKey, SaleDocument.Ticket(80));

        yield return new FactoryDesign(
            "venta-tiquete-58", "Tiquete de venta 58 mm",
            "El tiquete de venta y de la factura electrónica en rollo de 58 mm.",
            SourceKey, SaleDocument.Ticket(58));

        yield return new FactoryDesign(
            "venta-hoja-carta", "Factura en hoja carta",
            "La venta o factura electrónica en hoja carta, para PDF, correo e impresora de hojas.",
            SourceKey, SaleDocument.Page());
    }

}
